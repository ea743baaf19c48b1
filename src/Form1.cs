/*
 * Runs a borderless full-screen kiosk window that shows a remote player page in WebView2 on a
 * chosen monitor and keeps it in step with a server. The constructor loads the saved
 * configuration, forces the settings dialog when no monitor code exists, and then builds the
 * player. Once WebView2 is ready, one timer polls the remote status and another sends heartbeats.
 * The status reply can swap the URL, black out the screen, or close or restart the app.
 * currentStatus, currentUrl and lastError are shared by both paths and reported in each heartbeat.
 * Global hotkeys arrive through WndProc: Ctrl+Alt+C reopens the settings dialog, which verifies
 * the code with the server before saving and reloading, and Escape exits when allowed.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace CloudMonitor;

public class Form1 : Form
{
    private WebView2 webView;

    /// <summary>
    /// Loaded once in the constructor and changed in place by the settings dialog and the screen
    /// fallback, which persist it through ConfigService.Save.
    /// </summary>
    private AppConfig config;
    /// <summary>
    /// Full-window panel kept above the WebView when visible, used for the "spento" and
    /// "manutenzione" states and for load failures.
    /// </summary>
    private Panel blackScreen;
    private Panel toastPanel;
    private Label toastLabel;

    private System.Windows.Forms.Timer statusTimer;
    private System.Windows.Forms.Timer heartbeatTimer;
    private System.Windows.Forms.Timer toastTimer;

    /// <summary>
    /// Last state applied from the status server; it is reported in every heartbeat and reset to
    /// "attivo" after settings are saved.
    /// </summary>
    private string currentStatus = "attivo";
    /// <summary>
    /// URL last handed to LoadPlayerUrl; the status check compares against it so an unchanged URL
    /// is not reloaded on every poll.
    /// </summary>
    private string currentUrl = "";
    /// <summary>
    /// Shared by startup, URL loading, the status check and the heartbeat, so it holds whichever
    /// outcome happened last; a successful heartbeat or status reply clears it to null.
    /// </summary>
    private string lastError = null;

    /// <summary>
    /// The status and heartbeat flags stop a timer tick from starting a second request while the
    /// previous one is still awaiting; all ticks run on the UI thread, so plain bools suffice.
    /// </summary>
    private bool statusCheckRunning = false;
    private bool heartbeatRunning = false;

    /// <summary>
    /// Ids passed to RegisterHotKey and returned in WParam of WM_HOTKEY, which WndProc uses to tell
    /// the two hotkeys apart.
    /// </summary>
    private const int HOTKEY_ID_ESC = 9000;
    private const int HOTKEY_ID_CONFIG = 9001;

    /// <summary>
    /// Win32 message and key codes: WM_HOTKEY is the message RegisterHotKey posts, and the VK and
    /// MOD values are the Escape and C virtual keys and the Alt and Control modifiers.
    /// </summary>
    private const int WM_HOTKEY = 0x0312;

    private const int VK_ESCAPE = 0x1B;
    private const int VK_C = 0x43;

    private const uint MOD_ALT = 0x0001;
    private const uint MOD_CONTROL = 0x0002;

    private System.ComponentModel.IContainer components;

    /// <summary>
    /// Win32 hotkeys are system-wide, so the combinations reach this window even when another
    /// window has focus.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern bool RegisterHotKey(
        IntPtr hWnd,
        int id,
        uint fsModifiers,
        uint vk
    );

    [DllImport("user32.dll")]
    private static extern bool UnregisterHotKey(
        IntPtr hWnd,
        int id
    );

    public Form1()
    {
        InitializeComponent();

        config = ConfigService.Load();

        // With no code the player has nothing to load, so the settings dialog is shown as
        // required, with its cancel button labelled to exit.
        if (string.IsNullOrWhiteSpace(config.MonitorCode))
        {
            if (!ShowSettingsPanel(required: true))
            {
                // No message loop runs yet, so Application.Exit would not stop Application.Run
                // from showing this form; the process is ended instead.
                Environment.Exit(0);
                return;
            }
        }

        // Runs after the dialog, which may have changed autostart and the screen, and before
        // InitializePlayer reads the screen and display settings.
        SyncAutoStartState();
        InitializePlayer();
    }

    protected override void OnLoad(EventArgs e)
    {
        // Hotkeys need the window handle, which exists once OnLoad runs; Escape is registered only
        // when the configuration allows exiting with it.
        base.OnLoad(e);

        if (config.AllowEscExit)
        {
            RegisterHotKey(Handle, HOTKEY_ID_ESC, 0, VK_ESCAPE);
        }

        RegisterHotKey(
            Handle,
            HOTKEY_ID_CONFIG,
            MOD_CONTROL | MOD_ALT,
            VK_C
        );
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        // Both ids are unregistered even when Escape was never registered; that call simply fails
        // and its result is ignored.
        UnregisterHotKey(Handle, HOTKEY_ID_ESC);
        UnregisterHotKey(Handle, HOTKEY_ID_CONFIG);

        // Cursor.Hide and Cursor.Show are counted by Windows, so this balances the Hide done when
        // HideCursor is set.
        Cursor.Show();

        base.OnFormClosed(e);
    }

    /// <summary>
    /// Treats the real autostart state reported by AutoStartService as authoritative and writes the
    /// configuration only when the stored flag disagrees with it.
    /// </summary>
    private void SyncAutoStartState()
    {
        bool enabled = AutoStartService.IsAutoStartEnabled();

        if (config.AutoStartEnabled != enabled)
        {
            config.AutoStartEnabled = enabled;
            ConfigService.Save(config);
        }
    }

    /// <summary>
    /// Declared async void and called from the constructor, so everything after the first await
    /// runs later on the UI thread after the constructor has returned.
    /// </summary>
    private async void InitializePlayer()
    {
        Text = "CloudMonitor";
        FormBorderStyle = FormBorderStyle.None;
        TopMost = config.AlwaysOnTop;
        BackColor = Color.Black;
        KeyPreview = true;

        ApplyScreenBounds();

        if (config.HideCursor)
        {
            Cursor.Hide();
        }

        webView = new WebView2
        {
            Dock = DockStyle.Fill
        };

        // Z-order matters: the WebView is added first, then the black screen on top of it, then
        // the toast above both.
        Controls.Add(webView);

        blackScreen = new Panel
        {
            Dock = DockStyle.Fill,
            BackColor = Color.Black,
            Visible = false
        };

        Controls.Add(blackScreen);
        blackScreen.BringToFront();

        CreateToastPanel();

        try
        {
            // Creates the browser environment; if this throws, none of the settings, URL load or
            // status timer run.
            await webView.EnsureCoreWebView2Async();

            webView.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
            webView.CoreWebView2.Settings.AreDevToolsEnabled = config.Debug;
            webView.CoreWebView2.Settings.AreBrowserAcceleratorKeysEnabled = config.Debug;

            string url = ConfigService.BuildStartUrl(config.MonitorCode);

            LoadPlayerUrl(url);
            StartStatusTimer();
            StartHeartbeatTimer();
            ShowStartupToast();
        }
        catch (Exception ex)
        {
            lastError = "WebView2 non inizializzato: " + ex.Message;
            // Without a browser the window stays black, but heartbeats still start so the server
            // receives the initialization error in lastError; the status timer is not started.
            ShowBlackScreen();
            StartHeartbeatTimer();
        }
    }

    /// <summary>
    /// Picks the monitor by saved device name first, then by saved index, then the primary screen
    /// or the first one. Only this last fallback is saved back, so the next start matches directly.
    /// Example: the saved device is missing, ScreenIndex is 1 and one screen remains, so the
    /// primary is returned and stored as index 0.
    /// </summary>
    private Screen GetConfiguredScreen()
    {
        Screen[] screens = Screen.AllScreens;

        if (screens.Length == 0)
        {
            // Defensive path for an empty screen list, where no index can be used.
            return Screen.PrimaryScreen ?? Screen.FromControl(this);
        }

        if (!string.IsNullOrWhiteSpace(config.ScreenDeviceName))
        {
            foreach (Screen screen in screens)
            {
                if (string.Equals(
                    screen.DeviceName,
                    config.ScreenDeviceName,
                    StringComparison.OrdinalIgnoreCase))
                {
                    return screen;
                }
            }
        }

        if (config.ScreenIndex >= 0 && config.ScreenIndex < screens.Length)
        {
            return screens[config.ScreenIndex];
        }

        Screen fallback = Screen.PrimaryScreen ?? screens[0];
        SaveConfiguredScreen(fallback);
        return fallback;
    }

    private void ApplyScreenBounds()
    {
        Screen screen = GetConfiguredScreen();

        // Manual start position lets Bounds be applied as set instead of being placed by Windows.
        StartPosition = FormStartPosition.Manual;

        // The window is restored before Bounds is set so the bounds apply to the normal window;
        // maximizing afterwards fills the monitor that now contains it.
        WindowState = FormWindowState.Normal;
        Bounds = screen.Bounds;

        if (config.Fullscreen)
        {
            WindowState = FormWindowState.Maximized;
        }

        TopMost = config.AlwaysOnTop;
    }

    /// <summary>
    /// Stores both the index and the device name of the screen; if the device is not in the current
    /// list the index falls back to 0. Save runs only when one of them changed.
    /// </summary>
    private void SaveConfiguredScreen(Screen screen)
    {
        int index = Array.FindIndex(
            Screen.AllScreens,
            item => string.Equals(
                item.DeviceName,
                screen.DeviceName,
                StringComparison.OrdinalIgnoreCase
            )
        );

        if (index < 0)
        {
            index = 0;
        }

        if (config.ScreenIndex != index ||
            config.ScreenDeviceName != screen.DeviceName)
        {
            config.ScreenIndex = index;
            config.ScreenDeviceName = screen.DeviceName;
            ConfigService.Save(config);
        }
    }

    private void CreateToastPanel()
    {
        toastPanel = new Panel
        {
            Width = 520,
            Height = 56,
            BackColor = Color.FromArgb(230, 17, 24, 39),
            Visible = false,
            Anchor = AnchorStyles.Top | AnchorStyles.Right
        };

        // Places the toast 30 pixels from the top-right corner; with a client width of 1920, Left
        // is 1920 - 520 - 30 = 1370.
        toastPanel.Left = ClientSize.Width - toastPanel.Width - 30;
        toastPanel.Top = 30;

        toastLabel = new Label
        {
            Dock = DockStyle.Fill,
            Text = "Per configurare premi CTRL + ALT + C",
            ForeColor = Color.White,
            TextAlign = ContentAlignment.MiddleCenter,
            Font = new Font("Segoe UI", 14, FontStyle.Bold)
        };

        toastPanel.Controls.Add(toastLabel);
        Controls.Add(toastPanel);
        toastPanel.BringToFront();

        // Recomputed on every resize because the client size at creation can differ from the size
        // after maximizing.
        Resize += (sender, e) =>
        {
            PositionToastPanel();
        };
    }

    private void PositionToastPanel()
    {
        if (toastPanel == null)
        {
            return;
        }

        toastPanel.Left = ClientSize.Width - toastPanel.Width - 30;
        toastPanel.Top = 30;
    }

    /// <summary>
    /// Shows the Ctrl+Alt+C hint for 10 seconds; any earlier toast timer is stopped so only the
    /// newest one hides the panel.
    /// </summary>
    private void ShowStartupToast()
    {
        if (toastPanel == null)
        {
            return;
        }

        toastPanel.Visible = true;
        toastPanel.BringToFront();

        toastTimer?.Stop();

        toastTimer = new System.Windows.Forms.Timer
        {
            Interval = 10000
        };

        // One-shot use: the tick stops the timer before hiding, so the panel is hidden once and
        // not re-hidden every 10 seconds.
        toastTimer.Tick += (sender, e) =>
        {
            toastTimer?.Stop();

            if (toastPanel != null)
            {
                toastPanel.Visible = false;
            }
        };

        toastTimer.Start();
    }

    /// <summary>
    /// Shows a modal settings dialog and returns true only when SaveSettingsAsync closed it with
    /// OK, after which the player is reloaded. With required set, a false result makes the
    /// constructor end the process; otherwise nothing changes.
    /// </summary>
    private bool ShowSettingsPanel(bool required)
    {
        // The cursor is shown for the dialog and hidden again afterwards only if the player has
        // already been built and hid it, since webView is null when this runs from the
        // constructor; an unmatched Show would keep the cursor visible after a later Hide.
        if (config.HideCursor && webView != null)
        {
            Cursor.Show();
        }

        using Form settingsForm = new Form();
        settingsForm.Text = "Configurazione CloudMonitor";
        settingsForm.StartPosition = FormStartPosition.Manual;
        settingsForm.FormBorderStyle = FormBorderStyle.FixedDialog;
        settingsForm.MaximizeBox = false;
        settingsForm.MinimizeBox = false;
        settingsForm.Width = 680;
        settingsForm.Height = 560;
        settingsForm.BackColor = Color.White;
        settingsForm.TopMost = true;

        CenterSettingsForm(settingsForm);

        Label title = new Label
        {
            Text = "Configurazione CloudMonitor",
            Left = 24,
            Top = 22,
            Width = 610,
            Height = 34,
            Font = new Font("Segoe UI", 16, FontStyle.Bold)
        };

        Label info = new Label
        {
            Text = "Inserisci il codice monitor. Puoi incollare anche l'URL completo: verra salvato solo il codice.",
            Left = 24,
            Top = 68,
            Width = 610,
            Height = 42,
            Font = new Font("Segoe UI", 10)
        };

        Label inputLabel = new Label
        {
            Text = "Codice monitor",
            Left = 24,
            Top = 116,
            Width = 610,
            Height = 20,
            Font = new Font("Segoe UI", 9, FontStyle.Bold)
        };

        TextBox txtMonitorCode = new TextBox
        {
            Left = 24,
            Top = 140,
            Width = 610,
            Height = 30,
            Font = new Font("Segoe UI", 11),
            Text = config.MonitorCode
        };

        Label screenLabel = new Label
        {
            Text = "Monitor di destinazione",
            Left = 24,
            Top = 188,
            Width = 610,
            Height = 20,
            Font = new Font("Segoe UI", 9, FontStyle.Bold)
        };

        ComboBox cmbScreens = new ComboBox
        {
            Left = 24,
            Top = 212,
            Width = 610,
            Height = 30,
            DropDownStyle = ComboBoxStyle.DropDownList,
            Font = new Font("Segoe UI", 10)
        };

        Label screenWarning = new Label
        {
            Left = 24,
            Top = 247,
            Width = 610,
            Height = 22,
            ForeColor = Color.FromArgb(185, 28, 28),
            Font = new Font("Segoe UI", 9),
            Visible = false
        };

        // Fills the combo box and may reveal screenWarning, so it must run after both controls
        // exist.
        LoadScreensIntoComboBox(cmbScreens, screenWarning);

        CheckBox chkAutoStart = new CheckBox
        {
            Left = 24,
            Top = 282,
            Width = 610,
            Height = 28,
            Font = new Font("Segoe UI", 10),
            Text = "Avvia automaticamente CloudMonitor con Windows",
            Checked = AutoStartService.IsAutoStartEnabled()
        };

        Label statusLabel = new Label
        {
            Left = 24,
            Top = 320,
            Width = 610,
            Height = 24,
            Font = new Font("Segoe UI", 9),
            ForeColor = Color.FromArgb(55, 65, 81)
        };

        Panel infoPanel = new Panel
        {
            Left = 24,
            Top = 354,
            Width = 610,
            Height = 95,
            BackColor = Color.FromArgb(245, 247, 250),
            BorderStyle = BorderStyle.FixedSingle
        };

        Label companyTitle = new Label
        {
            Text = "CloudMonitor by ObtaRex",
            Left = 14,
            Top = 10,
            Width = 560,
            Height = 24,
            Font = new Font("Segoe UI", 10, FontStyle.Bold),
            ForeColor = Color.FromArgb(17, 24, 39)
        };

        Label companyInfo = new Label
        {
            Text =
                "Sito: www.obtarex.example\r\n" +
                "Email: info@obtarex.example\r\n" +
                "Telefono: +39 000 0000000\r\n" +
                "Contatti: assistenza e sviluppo software",
            Left = 14,
            Top = 36,
            Width = 560,
            Height = 55,
            Font = new Font("Segoe UI", 9),
            ForeColor = Color.FromArgb(55, 65, 81)
        };

        infoPanel.Controls.Add(companyTitle);
        infoPanel.Controls.Add(companyInfo);

        Button btnSave = new Button
        {
            Text = "Salva",
            Left = 434,
            Top = 468,
            Width = 95,
            Height = 36,
            Font = new Font("Segoe UI", 10, FontStyle.Bold)
        };

        Button btnCancel = new Button
        {
            Text = required ? "Esci" : "Annulla",
            Left = 539,
            Top = 468,
            Width = 95,
            Height = 36,
            Font = new Font("Segoe UI", 10)
        };

        // Cancel is also triggered by Escape through CancelButton, and Save by Enter through
        // AcceptButton.
        btnCancel.Click += (sender, e) =>
        {
            settingsForm.DialogResult = DialogResult.Cancel;
            settingsForm.Close();
        };

        // Save does not close the dialog itself; SaveSettingsAsync sets DialogResult.OK and closes
        // it only after every check passes.
        btnSave.Click += async (sender, e) =>
        {
            await SaveSettingsAsync(
                settingsForm,
                txtMonitorCode,
                cmbScreens,
                chkAutoStart,
                statusLabel,
                btnSave,
                btnCancel
            );
        };

        settingsForm.Controls.Add(title);
        settingsForm.Controls.Add(info);
        settingsForm.Controls.Add(inputLabel);
        settingsForm.Controls.Add(txtMonitorCode);
        settingsForm.Controls.Add(screenLabel);
        settingsForm.Controls.Add(cmbScreens);
        settingsForm.Controls.Add(screenWarning);
        settingsForm.Controls.Add(chkAutoStart);
        settingsForm.Controls.Add(statusLabel);
        settingsForm.Controls.Add(infoPanel);
        settingsForm.Controls.Add(btnSave);
        settingsForm.Controls.Add(btnCancel);

        settingsForm.AcceptButton = btnSave;
        settingsForm.CancelButton = btnCancel;

        // Runs a nested message loop; when this is called from WndProc, the player timers keep
        // ticking while the dialog is open.
        var result = settingsForm.ShowDialog(this);

        if (config.HideCursor && webView != null)
        {
            Cursor.Hide();
        }

        if (result != DialogResult.OK)
        {
            return false;
        }

        ReloadPlayerAfterSettings();
        return true;
    }

    /// <summary>
    /// Centers the dialog in the working area of the configured monitor. Example: a 1920x1040
    /// working area at 0,0 gives Left (1920-680)/2 = 620 and Top (1040-560)/2 = 240.
    /// </summary>
    private void CenterSettingsForm(Form settingsForm)
    {
        Rectangle workingArea = GetConfiguredScreen().WorkingArea;

        settingsForm.Left =
            workingArea.Left +
            ((workingArea.Width - settingsForm.Width) / 2);

        settingsForm.Top =
            workingArea.Top +
            ((workingArea.Height - settingsForm.Height) / 2);
    }

    /// <summary>
    /// Combo box item carrying the screen's position in Screen.AllScreens; ToString supplies the
    /// text the ComboBox displays.
    /// </summary>
    private class ScreenOption
    {
        public int Index { get; set; }
        public string DeviceName { get; set; } = "";
        public string DisplayName { get; set; } = "";
        /// <summary>
        /// The initializer gives a non-null default, but LoadScreensIntoComboBox always overwrites
        /// it with the enumerated screen.
        /// </summary>
        public Screen Screen { get; set; } = Screen.PrimaryScreen ?? Screen.AllScreens[0];

        public override string ToString()
        {
            return DisplayName;
        }
    }

    /// <summary>
    /// Selects the saved device name first, then the saved index, then the primary screen. Items
    /// are added in Screen.AllScreens order, so a combo index equals a screen index.
    /// </summary>
    private void LoadScreensIntoComboBox(ComboBox combo, Label warningLabel)
    {
        combo.Items.Clear();

        Screen[] screens = Screen.AllScreens;
        int selectedIndex = -1;
        // Starts true when no device name was saved, so the warning appears only when a saved name
        // matches no current screen.
        bool savedScreenFound = string.IsNullOrWhiteSpace(config.ScreenDeviceName);

        for (int i = 0; i < screens.Length; i++)
        {
            Screen screen = screens[i];

            ScreenOption option = new ScreenOption
            {
                Index = i,
                DeviceName = screen.DeviceName,
                DisplayName = GetScreenDisplayName(i, screen),
                Screen = screen
            };

            combo.Items.Add(option);

            if (string.Equals(
                screen.DeviceName,
                config.ScreenDeviceName,
                StringComparison.OrdinalIgnoreCase))
            {
                selectedIndex = combo.Items.Count - 1;
                savedScreenFound = true;
            }
        }

        if (selectedIndex < 0 && config.ScreenIndex >= 0 &&
            config.ScreenIndex < combo.Items.Count)
        {
            selectedIndex = config.ScreenIndex;
        }

        if (selectedIndex < 0)
        {
            selectedIndex = FindPrimaryScreenIndex(combo);
        }

        if (selectedIndex >= 0)
        {
            combo.SelectedIndex = selectedIndex;
        }

        if (!savedScreenFound)
        {
            warningLabel.Text =
                "Il monitor salvato non e' disponibile. " +
                "Verra usato il monitor selezionato.";
            warningLabel.Visible = true;
        }
    }

    private static int FindPrimaryScreenIndex(ComboBox combo)
    {
        for (int i = 0; i < combo.Items.Count; i++)
        {
            if (combo.Items[i] is ScreenOption option &&
                option.Screen.Primary)
            {
                return i;
            }
        }

        // Falls back to the first item when no screen reports Primary, and to -1 on an empty list
        // so nothing is selected.
        return combo.Items.Count > 0 ? 0 : -1;
    }

    /// <summary>
    /// Builds the combo text from a 1-based number, role, resolution and device name, for example
    /// "Schermo 1 - Primario - 1920x1080 - " followed by the device name.
    /// </summary>
    private static string GetScreenDisplayName(
        int index,
        Screen screen)
    {
        string primaryText = screen.Primary ? "Primario" : "Secondario";

        return
            "Schermo " + (index + 1) +
            " - " + primaryText +
            " - " + screen.Bounds.Width +
            "x" + screen.Bounds.Height +
            " - " + screen.DeviceName;
    }

    /// <summary>
    /// Validates input, checks the code with the server, applies the autostart choice and only then
    /// writes the configuration, so a failed step leaves the saved settings untouched. Each failure
    /// keeps the dialog open with the reason in statusLabel.
    /// </summary>
    private async Task SaveSettingsAsync(
        Form settingsForm,
        TextBox txtMonitorCode,
        ComboBox cmbScreens,
        CheckBox chkAutoStart,
        Label statusLabel,
        Button btnSave,
        Button btnCancel
    )
    {
        string code = ConfigService.CleanMonitorCode(txtMonitorCode.Text);

        if (string.IsNullOrWhiteSpace(code))
        {
            MessageBox.Show(
                settingsForm,
                "Inserisci il codice monitor.",
                "CloudMonitor",
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning
            );

            txtMonitorCode.Focus();
            return;
        }

        if (!(cmbScreens.SelectedItem is ScreenOption selectedScreen))
        {
            MessageBox.Show(
                settingsForm,
                "Seleziona il monitor di destinazione.",
                "CloudMonitor",
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning
            );

            cmbScreens.Focus();
            return;
        }

        // Both buttons are disabled while the server check is awaited, so the user cannot save
        // twice or cancel mid-check.
        btnSave.Enabled = false;
        btnCancel.Enabled = false;
        statusLabel.ForeColor = Color.FromArgb(55, 65, 81);
        statusLabel.Text = "Verifica connessione in corso...";

        try
        {
            CheckMonitorResult result = await CheckMonitorService.CheckAsync(code);

            if (!result.ServerReachable)
            {
                statusLabel.ForeColor = Color.FromArgb(185, 28, 28);
                statusLabel.Text = result.Message;
                return;
            }

            if (!result.IsValid)
            {
                statusLabel.ForeColor = Color.FromArgb(185, 28, 28);
                statusLabel.Text = "Codice monitor non valido.";
                return;
            }

            bool oldAutoStart = AutoStartService.IsAutoStartEnabled();
            bool newAutoStart = chkAutoStart.Checked;

            if (!ApplyAutoStartChoice(
                    settingsForm,
                    oldAutoStart,
                    newAutoStart))
            {
                statusLabel.ForeColor = Color.FromArgb(185, 28, 28);
                statusLabel.Text = "Avvio automatico non aggiornato.";
                return;
            }

            // The configuration is updated and saved only after the server accepted the code and
            // autostart was applied.
            config.MonitorCode = code;
            config.AutoStartEnabled = newAutoStart;
            config.ScreenIndex = selectedScreen.Index;
            config.ScreenDeviceName = selectedScreen.DeviceName;
            ConfigService.Save(config);

            statusLabel.ForeColor = Color.FromArgb(22, 101, 52);
            statusLabel.Text = "Configurazione completata.";

            // Sends a heartbeat with the new code before closing; it is skipped if another
            // heartbeat is already running.
            await SendHeartbeatAsync();

            settingsForm.DialogResult = DialogResult.OK;
            settingsForm.Close();
        }
        finally
        {
            // The finally block also runs on the early returns above, re-enabling the buttons so
            // the user can retry; the disposal check avoids touching disposed controls.
            if (!settingsForm.IsDisposed)
            {
                btnSave.Enabled = true;
                btnCancel.Enabled = true;
            }
        }
    }

    /// <summary>
    /// Calls AutoStartService only when the choice differs from the current state, and returns true
    /// when nothing needs to change. On failure it warns the user and returns false so the caller
    /// keeps the old configuration.
    /// </summary>
    private static bool ApplyAutoStartChoice(
        Form owner,
        bool oldAutoStart,
        bool newAutoStart)
    {
        if (newAutoStart && !oldAutoStart)
        {
            if (!AutoStartService.EnableAutoStart())
            {
                MessageBox.Show(
                    owner,
                    "Non e' stato possibile abilitare l'avvio automatico. " +
                    "Potrebbe essere necessario autorizzare l'operazione " +
                    "come amministratore.",
                    "CloudMonitor",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning
                );

                return false;
            }
        }
        else if (!newAutoStart && oldAutoStart)
        {
            if (!AutoStartService.DisableAutoStart())
            {
                MessageBox.Show(
                    owner,
                    "Non e' stato possibile disabilitare l'avvio automatico. " +
                    "Potrebbe essere necessario autorizzare l'operazione " +
                    "come amministratore.",
                    "CloudMonitor",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning
                );

                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Applies saved settings immediately: it moves the window to the chosen monitor, clears any
    /// black screen and loads the new start URL. The next status poll can still black the screen
    /// again.
    /// </summary>
    private void ReloadPlayerAfterSettings()
    {
        ApplyScreenBounds();

        string url = ConfigService.BuildStartUrl(config.MonitorCode);

        // Reset so the heartbeat sent below does not report a stale "spento" or "manutenzione"
        // state.
        currentStatus = "attivo";

        // The black screen is hidden first so an invalid URL in LoadPlayerUrl can show it again.
        HideBlackScreen();
        LoadPlayerUrl(url);

        _ = SendHeartbeatAsync();
    }

    /// <summary>
    /// Rejects anything that is not an absolute URI, keeping the previous currentUrl and page.
    /// currentUrl is recorded even when the WebView does not exist yet, as on the first-run
    /// settings path.
    /// </summary>
    private void LoadPlayerUrl(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out Uri uri))
        {
            lastError = "URL player non valido: " + url;
            ShowBlackScreen();
            return;
        }

        currentUrl = url;

        if (webView != null)
        {
            webView.Source = uri;
        }
    }

    private void StartStatusTimer()
    {
        statusTimer?.Stop();

        statusTimer = new System.Windows.Forms.Timer();
        // Seconds are clamped to at least 5 and converted to milliseconds; a configured 0 becomes
        // 5000 ms.
        statusTimer.Interval = Math.Max(5, config.StatusCheckSeconds) * 1000;

        statusTimer.Tick += async (sender, e) =>
        {
            await CheckRemoteStatusAsync();
        };

        statusTimer.Start();

        // Runs one check immediately rather than waiting a full interval.
        _ = CheckRemoteStatusAsync();
    }

    private void StartHeartbeatTimer()
    {
        heartbeatTimer?.Stop();

        heartbeatTimer = new System.Windows.Forms.Timer();
        // The heartbeat interval is clamped to at least 10 seconds, so a configured 3 becomes
        // 10000 ms; the first heartbeat is sent immediately below.
        heartbeatTimer.Interval = Math.Max(10, config.HeartbeatSeconds) * 1000;

        heartbeatTimer.Tick += async (sender, e) =>
        {
            await SendHeartbeatAsync();
        };

        heartbeatTimer.Start();

        _ = SendHeartbeatAsync();
    }

    /// <summary>
    /// Does nothing without a monitor code or while a send is already running. The flag is cleared
    /// in finally so a failed send cannot block later heartbeats.
    /// </summary>
    private async Task SendHeartbeatAsync()
    {
        if (heartbeatRunning)
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(config.MonitorCode))
        {
            return;
        }

        heartbeatRunning = true;

        try
        {
            // Snapshots the shared state as it is now; lastError may carry a failure from an
            // earlier status check or heartbeat.
            var payload = new HeartbeatPayload
            {
                MonitorCode = config.MonitorCode,
                AppVersion = GetAppVersion(),
                MachineName = Environment.MachineName,
                WindowsVersion = Environment.OSVersion.ToString(),
                CurrentUrl = currentUrl,
                Status = currentStatus,
                AutoStartEnabled = config.AutoStartEnabled,
                LastError = lastError,
                LocalTime = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:sszzz")
            };

            bool sent = await HeartbeatService.SendAsync(payload);

            if (!sent)
            {
                lastError =
                    "Heartbeat non inviato: " +
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            }
            else
            {
                lastError = null;
            }
        }
        finally
        {
            heartbeatRunning = false;
        }
    }

    /// <summary>
    /// Polls the server and applies its reply: commands run first, then the state. Reload falls
    /// through to the state handling, while restart and exit return immediately. A state other than
    /// the three known values leaves the screen and currentStatus as they were.
    /// </summary>
    private async Task CheckRemoteStatusAsync()
    {
        if (statusCheckRunning)
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(config.MonitorCode))
        {
            return;
        }

        statusCheckRunning = true;

        try
        {
            PlayerStatus status =
                await StatusService.GetStatusAsync(config.MonitorCode);

            if (status == null)
            {
                lastError =
                    "Status non raggiungibile: " +
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

                return;
            }

            if (!status.Ok)
            {
                lastError =
                    "Status server non valido: " +
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

                return;
            }

            lastError = null;

            // A missing status is treated as "attivo", and both values are trimmed and lowercased
            // so the comparisons below ignore case and spacing.
            string state =
                (status.Status ?? "attivo").Trim().ToLowerInvariant();

            string command =
                (status.Command ?? "").Trim().ToLowerInvariant();

            if (command == "reload")
            {
                webView?.Reload();
            }

            if (command == "restart")
            {
                Application.Restart();
                return;
            }

            if (command == "shutdown" ||
                command == "close" ||
                command == "exit")
            {
                // Timers are stopped and the cursor restored before exiting so no tick runs while
                // the application shuts down.
                Cursor.Show();
                statusTimer?.Stop();
                heartbeatTimer?.Stop();
                Application.Exit();
                return;
            }

            if (command == "update")
            {
                lastError = "Comando update ricevuto ma non ancora implementato.";
            }

            if (state == "spento")
            {
                ShowBlackScreen();
                currentStatus = "spento";
                return;
            }

            if (state == "manutenzione")
            {
                ShowBlackScreen();
                currentStatus = "manutenzione";
                return;
            }

            // The server URL wins when given, otherwise the start URL built from the code. The
            // comparison ignores case, so a URL differing only in case is not reloaded.
            if (state == "attivo")
            {
                HideBlackScreen();

                string newUrl = string.IsNullOrWhiteSpace(status.Url)
                    ? ConfigService.BuildStartUrl(config.MonitorCode)
                    : status.Url;

                if (!string.Equals(
                    newUrl,
                    currentUrl,
                    StringComparison.OrdinalIgnoreCase))
                {
                    LoadPlayerUrl(newUrl);
                }

                if (status.Reload)
                {
                    webView?.Reload();
                }

                currentStatus = "attivo";
            }
        }
        finally
        {
            statusCheckRunning = false;
        }
    }

    /// <summary>
    /// Both helpers return early when the panel does not exist yet, which can happen when
    /// LoadPlayerUrl runs before InitializePlayer.
    /// </summary>
    private void ShowBlackScreen()
    {
        if (blackScreen == null)
        {
            return;
        }

        blackScreen.Visible = true;
        blackScreen.BringToFront();
    }

    private void HideBlackScreen()
    {
        if (blackScreen == null)
        {
            return;
        }

        blackScreen.Visible = false;
        // Bringing the WebView forward would cover a visible toast, so the toast is raised again
        // above it.
        webView?.BringToFront();

        if (toastPanel != null && toastPanel.Visible)
        {
            toastPanel.BringToFront();
        }
    }

    private static string GetAppVersion()
    {
        Version version = System.Reflection.Assembly.GetExecutingAssembly()
            .GetName()
            .Version;

        if (version == null)
        {
            return "1.0.0";
        }

        return version.Major + "." + version.Minor + "." + version.Build;
    }

    /// <summary>
    /// WParam of WM_HOTKEY carries the id given to RegisterHotKey. Handled hotkeys return without
    /// calling the base procedure; other messages go to the base.
    /// </summary>
    protected override void WndProc(ref Message m)
    {
        if (m.Msg == WM_HOTKEY)
        {
            int id = m.WParam.ToInt32();

            if (id == HOTKEY_ID_ESC)
            {
                Cursor.Show();
                Application.Exit();
                return;
            }

            if (id == HOTKEY_ID_CONFIG)
            {
                // Opened as optional, so cancelling leaves the player running unchanged.
                ShowSettingsPanel(required: false);
                return;
            }
        }

        base.WndProc(ref m);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null)
        {
            components.Dispose();
        }

        base.Dispose(disposing);
    }

    /// <summary>
    /// Values set here are later replaced by InitializePlayer and ApplyScreenBounds.
    /// </summary>
    private void InitializeComponent()
    {
        components = new System.ComponentModel.Container();
        AutoScaleMode = AutoScaleMode.Font;
        ClientSize = new Size(800, 450);
        Text = "Form1";
    }
}
