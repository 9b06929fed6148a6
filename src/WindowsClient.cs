/*
 * A small Windows form that lets a user enter a server address, checks it, and opens it in a
 * browser. The same check runs in three places: on the saved address at startup, on the typed
 * address before launch, and in a command-line mode that shows no window. After a launch succeeds,
 * the address is written to a per-user file so it is shown again next time. Edge or Chrome is used
 * in app mode when found; otherwise the shell opens the address.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

internal sealed class WindowsClient : Form
{
    private const string Role = "가맹점";
    private const string DefaultAddress = "https://here-to-there-store.example/";
    private const string AccountGuide = "연결을 누르고 열린 업무 화면에서 가맹점 계정으로 로그인하세요.";
    private const string SettingsFolder = "Store";
    /// <summary>
    /// Per-user file holding the last address that opened successfully; it is read in the
    /// constructor and written by OpenWorkspace.
    /// </summary>
    private readonly string settings = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "HereToThere", SettingsFolder, "server.txt");
    private readonly TextBox address = new TextBox();
    private readonly Label message = new Label();

    private WindowsClient()
    {
        Text = "여기서저기로 " + Role + " PC";
        ClientSize = new Size(605, 340);
        MinimumSize = new Size(480, 360);
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Color.FromArgb(239, 244, 253);
        ForeColor = Color.FromArgb(20, 34, 56);
        Font = new Font("Malgun Gothic", 10f);
        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);

        TableLayoutPanel root = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(27, 20, 27, 20), ColumnCount = 1, RowCount = 7, AutoScroll = true };
        root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        Controls.Add(root);
        root.Controls.Add(new Label { Text = "여기서저기로", AutoSize = true, ForeColor = Color.FromArgb(34, 81, 199) });
        root.Controls.Add(new Label { Text = Role + " PC", AutoSize = true, Font = new Font(Font.FontFamily, 22f, FontStyle.Bold), Margin = new Padding(3, 3, 3, 12) });
        root.Controls.Add(new Label { Text = AccountGuide, AutoSize = true, MaximumSize = new Size(520, 0), Margin = new Padding(3, 0, 3, 16) });
        root.Controls.Add(new Label { Text = "업무 서버 주소", AutoSize = true, AccessibleName = "업무 서버 주소" });
        address.Dock = DockStyle.Top;
        address.AccessibleName = "업무 서버 주소";
        address.Text = DefaultAddress;
        Uri savedAddress;
        // A saved address replaces the default only if it passes TryReadAddress; read errors are
        // ignored and the default stays.
        try { if (File.Exists(settings) && TryReadAddress(File.ReadAllText(settings), out savedAddress)) address.Text = savedAddress.AbsoluteUri; }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
        root.Controls.Add(address);
        Button open = new Button { Text = "가맹점 화면 열기", AutoSize = true, Height = 42, Padding = new Padding(12, 0, 12, 0), ForeColor = Color.White, BackColor = Color.FromArgb(29, 66, 172), FlatStyle = FlatStyle.Flat, Margin = new Padding(3, 11, 3, 0) };
        open.FlatAppearance.BorderSize = 0;
        open.Click += OpenWorkspace;
        root.Controls.Add(open);
        message.AutoSize = true;
        message.MaximumSize = new Size(520, 0);
        message.Margin = new Padding(3, 10, 3, 0);
        root.Controls.Add(message);
        // Pressing Enter in the form runs OpenWorkspace.
        AcceptButton = open;
    }

    private static bool TryReadAddress(string input, out Uri uri)
    {
        // Surrounding whitespace is trimmed first. The address must be absolute with a host, and
        // must have no user info, query or fragment.
        if (!Uri.TryCreate(input.Trim(), UriKind.Absolute, out uri) || String.IsNullOrWhiteSpace(uri.Host) || uri.UserInfo.Length > 0 || uri.Query.Length > 0 || uri.Fragment.Length > 0) return false;
        return uri.Scheme == Uri.UriSchemeHttps || (uri.Scheme == Uri.UriSchemeHttp && uri.IsLoopback);
    }

    private void OpenWorkspace(object sender, EventArgs e)
    {
        Uri server;
        // An invalid address shows guidance and returns focus to the box without starting
        // anything.
        if (!TryReadAddress(address.Text, out server))
        {
            message.Text = "배달대행사가 안내한 HTTPS 주소 또는 이 PC에서 실행 중인 로컬 주소를 입력하세요.";
            address.Focus();
            return;
        }
        try
        {
            string browser = FindBrowser();
            if (browser == null)
            {
                // With no known browser found, the shell opens the address with the default
                // handler.
                Process.Start(new ProcessStartInfo { FileName = server.AbsoluteUri, UseShellExecute = true });
            }
            else
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = browser,
                    Arguments = "--app=\"" + server.AbsoluteUri.Replace("\"", "%22") + "\"",
                    UseShellExecute = false
                });
            }
            message.Text = "업무 화면을 열었습니다.";
        }
        catch (System.ComponentModel.Win32Exception)
        {
            message.Text = "업무 화면을 열지 못했습니다. 기본 브라우저 설정을 확인해 주세요.";
            return;
        }
        // Saving happens only after a launch succeeded; write errors are ignored.
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(settings));
            File.WriteAllText(settings, server.AbsoluteUri);
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    private static string FindBrowser()
    {
        // Search order is Program Files (x86), then Program Files, then local app data, with Edge
        // before Chrome in each; the first file that exists wins.
        foreach (string folder in new[] { Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) })
        {
            // A special folder can come back empty, for example when there is no x86 folder, so it
            // is skipped.
            if (String.IsNullOrEmpty(folder)) continue;
            foreach (string relative in new[] { @"Microsoft\Edge\Application\msedge.exe", @"Google\Chrome\Application\chrome.exe" })
            {
                string candidate = Path.Combine(folder, relative);
                if (File.Exists(candidate)) return candidate;
            }
        }
        return null;
    }

    [STAThread]
    private static int Main(string[] args)
    {
        // "--check-address <url>" validates without a window: exit code 0 if valid, 1 if not.
        if (args.Length == 2 && args[0] == "--check-address") return TryReadAddress(args[1], out _) ? 0 : 1;
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new WindowsClient());
        return 0;
    }
}
