/*
 * Contract for a module that owns a form and reacts to runtime, account and exit events.
 */
namespace AILink;

using System.Windows.Forms;

internal interface ILinkModule {
  Form View { get; }
  bool Ready { get; }
  bool Busy { get; }
  void InitializeView();
  void RecoverView();
  void Runtime(bool running, bool completed);
  void AccountChanged();
  void PrepareExit();
}
