/*
 * Runs the client's form and private entry point by reflection against a throwaway data directory,
 * with a fake browser script standing in for the real launcher. Each test points XDG_DATA_HOME at
 * its own temporary folder, where the saved server address and the browser script both live. The
 * tests check what the window shows, what is saved and which exit codes address checks return.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class WindowsClientTests : IDisposable
{
    private const BindingFlags Hidden = BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;
    private const string DefaultAddress = "https://here-to-there-store.example/";
    /// <summary>
    /// Loading fails at once (throwOnError is true) if the client assembly cannot be found.
    /// </summary>
    private static readonly Type Client = Type.GetType("WindowsClient, WindowsClient", true);
    private readonly string data = Path.Combine(Path.GetTempPath(), "windows-client-" + Guid.NewGuid().ToString("N"));

    public WindowsClientTests()
    {
        Directory.CreateDirectory(data);
        // Must be set before any window or Main call, since the saved address and browser paths
        // are read from under this folder.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
    }

    public void Dispose()
    {
        Directory.Delete(data, true);
    }

    private string Settings { get { return Path.Combine(data, "HereToThere", "Store", "server.txt"); } }

    private string Browser { get { return Path.Combine(data, "Google", "Chrome", "Application", "chrome.exe"); } }

    private string BrowserArguments { get { return Browser + ".args"; } }

    private static int Main(params string[] args)
    {
        // The args array is wrapped in an object array so it is passed as the single parameter
        // rather than being spread as separate arguments.
        return (int)Client.GetMethod("Main", Hidden).Invoke(null, new object[] { args });
    }

    private static Form Window()
    {
        Form form = (Form)Activator.CreateInstance(Client, true);
        form.Show();
        // Pumping pending messages lets the form's load handling fill in the address before a test
        // reads it.
        Application.DoEvents();
        return form;
    }

    private static T Field<T>(Form form, string name)
    {
        return (T)Client.GetField(name, Hidden).GetValue(form);
    }

    private static string Open(Form form, string address)
    {
        Field<TextBox>(form, "address").Text = address;
        ((Button)form.AcceptButton).PerformClick();
        return Field<Label>(form, "message").Text;
    }

    private void WriteBrowser(string mode)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Browser));
        // The script writes the arguments it receives to a side file, so a test can see how it was
        // launched.
        File.WriteAllText(Browser, "#!/bin/sh\necho \"$@\" > \"" + BrowserArguments + "\"\n");
        Process.Start("chmod", mode + " \"" + Browser + "\"").WaitForExit();
    }

    [Fact]
    public void StartShowsDefaultAddress()
    {
        using (Form form = Window()) Assert.Equal(DefaultAddress, Field<TextBox>(form, "address").Text);
    }

    [Fact]
    public void OpenStartsBrowserInAppModeAndSavesAddress()
    {
        WriteBrowser("755");
        using (Form form = Window()) Assert.Equal("업무 화면을 열었습니다.", Open(form, "http://127.0.0.1:8080/"));
        // The browser starts separately, so the test waits up to 100 × 100 ms = 10 s for the
        // arguments file.
        for (int i = 0; i < 100 && !File.Exists(BrowserArguments); i++) Thread.Sleep(100);
        Assert.Equal("--app=http://127.0.0.1:8080/", File.ReadAllText(BrowserArguments).Trim());
        Assert.Equal("http://127.0.0.1:8080/", File.ReadAllText(Settings));
    }

    [Fact]
    public void NextWindowShowsOnlyAddressThatPassesCheck()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Settings));
        // The trailing newline must not stop a valid saved address from loading.
        File.WriteAllText(Settings, "https://store.example/work/\n");
        using (Form form = Window()) Assert.Equal("https://store.example/work/", Field<TextBox>(form, "address").Text);
        File.WriteAllText(Settings, "http://store.example/");
        using (Form form = Window()) Assert.Equal(DefaultAddress, Field<TextBox>(form, "address").Text);
    }

    [Fact]
    public void BadAddressIsRefusedAndNotSaved()
    {
        WriteBrowser("755");
        using (Form form = Window()) Assert.Equal("배달대행사가 안내한 HTTPS 주소 또는 이 PC에서 실행 중인 로컬 주소를 입력하세요.", Open(form, "http://store.example/"));
        Assert.False(File.Exists(Settings));
        Assert.False(File.Exists(BrowserArguments));
    }

    [Fact]
    public void LaunchFailureShowsMessageAndSavesNothing()
    {
        // Mode 644 leaves the script non-executable, so the launch fails.
        WriteBrowser("644");
        using (Form form = Window()) Assert.Equal("업무 화면을 열지 못했습니다. 기본 브라우저 설정을 확인해 주세요.", Open(form, "https://store.example/"));
        Assert.False(File.Exists(Settings));
    }

    [Fact]
    public void CheckAddressExitCodes()
    {
        Assert.Equal(0, Main("--check-address", "https://store.example/"));
        Assert.Equal(0, Main("--check-address", "http://localhost:5000/"));
        // Plain http to a non-local host, user info, a query, a fragment, a relative path and an
        // empty string must each exit with 1.
        foreach (string bad in new[] { "http://store.example/", "https://user@store.example/", "https://store.example/?a=1", "https://store.example/#top", "/work", "" })
            Assert.Equal(1, Main("--check-address", bad));
    }
}
