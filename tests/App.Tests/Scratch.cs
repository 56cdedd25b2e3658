using System;
using System.IO;

namespace App.Tests;

/// <summary>A fresh temp folder per test, removed afterwards.</summary>
public abstract class Scratch : IDisposable
{
    /// <summary>
    /// xunit makes a new instance per test, so each test gets its own folder.
    /// </summary>
    protected readonly string Root = Path.Combine(Path.GetTempPath(), "app-tests-" + Guid.NewGuid().ToString("N"));

    protected Scratch() { Directory.CreateDirectory(Root); }

    protected string Put(string relative, string text)
    {
        string path = Path.Combine(Root, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, text);
        return path;
    }

    /// <summary>
    /// Only IOException is ignored, so a file still held open doesn't fail the test. Other errors
    /// still surface.
    /// </summary>
    public void Dispose() { try { Directory.Delete(Root, true); } catch (IOException) { } }
}
