/*
 * The settings window, laid out in code: a labelled field for each editable setting, the machine
 * GUID and the ids the licence service gave shown read-only, and Save, Activate and Verify buttons
 * above a status line. It loads config.json once and edits that one AgentConfig.
 */
using System.Windows.Forms;

namespace BelmeRen.Agent.ConfigTool;

/// <summary>
/// Every settings edit goes through the single _config object. SaveFields copies the boxes into it,
/// and ShowConfig refreshes the boxes from it.
/// </summary>
internal sealed class MainForm : Form
{
    /// <summary>
    /// Read once when the form is built and never reloaded while the window is open.
    /// </summary>
    private readonly AgentConfig _config = AgentConfigStore.Load();
    private readonly TextBox _apiBaseUrl = new();
    private readonly TextBox _customerName = new();
    private readonly TextBox _customerEmail = new();
    private readonly TextBox _serverAlias = new();
    private readonly TextBox _sqlServerName = new();
    private readonly TextBox _database = new();
    /// <summary>
    /// DropDownList allows only the two listed items. Once ShowConfig has set the selection,
    /// SelectedItem is one of these strings, which SaveFields casts.
    /// </summary>
    private readonly ComboBox _dbAuthMode = new() { DropDownStyle = ComboBoxStyle.DropDownList, Items = { "sql", "windows" } };
    private readonly TextBox _username = new();
    private readonly TextBox _password = new() { UseSystemPasswordChar = true };
    private readonly TextBox _licenseKey = new() { UseSystemPasswordChar = true };
    private readonly CheckBox _encrypt = new() { Text = "Encrypt", AutoSize = true };
    private readonly CheckBox _trustServerCertificate = new() { Text = "Trust server certificate", AutoSize = true };
    /// <summary>
    /// Display only; SaveFields never reads the machine GUID or the ids back.
    /// </summary>
    private readonly TextBox _machineGuid = new() { ReadOnly = true };
    private readonly TextBox _ids = new() { ReadOnly = true };
    private readonly Button _save = new() { Text = "Save", AutoSize = true };
    private readonly Button _activate = new() { Text = "Activate", AutoSize = true };
    private readonly Button _verify = new() { Text = "Verify", AutoSize = true };
    private readonly Label _status = new() { Dock = DockStyle.Bottom, Height = 56, Padding = new Padding(8) };
    /// <summary>
    /// Two columns: AddRow fills the left one with a label and the right one with the field.
    /// </summary>
    private readonly TableLayoutPanel _layout = new() { Dock = DockStyle.Fill, ColumnCount = 2, AutoScroll = true, Padding = new Padding(8) };

    public MainForm()
    {
        Text = "BelmeRen Agent settings";
        Width = 560;
        Height = 620;
        // The label column sizes to its widest label, and the field column takes the remaining
        // width.
        _layout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        _layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        AddRow("API URL", _apiBaseUrl);
        AddRow("Customer name", _customerName);
        AddRow("Customer e-mail", _customerEmail);
        AddRow("Server alias", _serverAlias);
        AddRow("SQL server", _sqlServerName);
        AddRow("Database", _database);
        AddRow("Authentication", _dbAuthMode);
        AddRow("User name", _username);
        AddRow("Password", _password);
        AddRow("Licence key", _licenseKey);
        AddRow("", _encrypt);
        AddRow("", _trustServerCertificate);
        AddRow("Machine GUID", _machineGuid);
        AddRow("Customer / agent / server id", _ids);
        var buttons = new FlowLayoutPanel { AutoSize = true, Controls = { _save, _activate, _verify } };
        AddRow("", buttons);
        // The fill-docked layout is added before the bottom-docked status line. Windows Forms
        // docks the last-added control first, so the status line takes its strip at the bottom and
        // the layout fills what is left.
        Controls.Add(_layout);
        Controls.Add(_status);

        // Fills the fields before the handlers are attached.
        ShowConfig();
        _save.Click += (_, _) =>
        {
            SaveFields();
            _status.Text = "Saved to " + AgentConfigStore.ConfigPath;
        };
        // Both buttons go through CallAsync, which disables all three buttons while the request
        // runs.
        _activate.Click += async (_, _) => await CallAsync(ActivateAsync);
        _verify.Click += async (_, _) => await CallAsync(VerifyAsync);
    }

    private void AddRow(string label, Control control)
    {
        // Anchoring to both sides stretches the field across its column.
        control.Anchor = AnchorStyles.Left | AnchorStyles.Right;
        _layout.Controls.Add(new Label { Text = label, AutoSize = true, Anchor = AnchorStyles.Left });
        _layout.Controls.Add(control);
    }

    /// <summary>
    /// The password and licence key boxes start blank: a blank box keeps the stored secret.
    /// </summary>
    private void ShowConfig()
    {
        _apiBaseUrl.Text = _config.ApiBaseUrl;
        _customerName.Text = _config.CustomerName;
        _customerEmail.Text = _config.CustomerEmail;
        _serverAlias.Text = _config.ServerAlias;
        _sqlServerName.Text = _config.SqlServerName;
        _database.Text = _config.Database;
        // Any mode other than "windows", in any case, shows as "sql", and saving then stores
        // "sql".
        _dbAuthMode.SelectedItem = _config.DbAuthMode.Equals("windows", StringComparison.OrdinalIgnoreCase) ? "windows" : "sql";
        _username.Text = _config.Username;
        _password.Text = string.Empty;
        _licenseKey.Text = string.Empty;
        _encrypt.Checked = _config.Encrypt;
        _trustServerCertificate.Checked = _config.TrustServerCertificate;
        _machineGuid.Text = _config.MachineGuid;
        // A null id shows as an empty part between the slashes.
        _ids.Text = $"{_config.CustomerId} / {_config.AgentId} / {_config.ServerId}";
    }

    private void SaveFields()
    {
        _config.ApiBaseUrl = _apiBaseUrl.Text.Trim();
        _config.CustomerName = _customerName.Text.Trim();
        _config.CustomerEmail = _customerEmail.Text.Trim();
        _config.ServerAlias = _serverAlias.Text.Trim();
        _config.SqlServerName = _sqlServerName.Text.Trim();
        _config.Database = _database.Text.Trim();
        _config.DbAuthMode = (string)_dbAuthMode.SelectedItem;
        _config.Username = _username.Text.Trim();
        // The password is stored untrimmed, so leading or trailing spaces stay part of it.
        _config.Password = _password.Text;
        _config.LicenseKey = _licenseKey.Text.Trim();
        _config.Encrypt = _encrypt.Checked;
        _config.TrustServerCertificate = _trustServerCertificate.Checked;
        // Redisplaying after the save clears the password and licence key boxes again.
        AgentConfigStore.Save(_config);
        ShowConfig();
    }

    private async Task ActivateAsync()
    {
        // Saves the typed fields first, so activation sends what is on screen.
        SaveFields();
        var response = await LicenseApiClient.ActivateAsync(_config);
        // The fields stay saved even when no answer comes, but the ids and the key are left as
        // they were.
        if (response is null)
        {
            _status.Text = "The licence service sent an empty answer.";
            return;
        }

        // The licence key from the response replaces the typed one.
        _config.CustomerId = response.CustomerId;
        _config.AgentId = response.AgentId;
        _config.ServerId = response.ServerId;
        _config.LicenseKey = response.LicenseKey;
        AgentConfigStore.Save(_config);
        ShowConfig();
        _status.Text = $"Activated: {response.Status}, licence {response.LicenseStatus}, approval {response.ServerApprovalStatus}";
    }

    private async Task VerifyAsync()
    {
        // Sends the config as last saved or loaded; edits not yet saved are not used.
        var response = await LicenseApiClient.VerifyAsync(_config);
        _status.Text = response is null
            ? "No licence key is stored."
            : $"Verified: {response.Status}, licence {response.LicenseStatus}, approval {response.ServerApprovalStatus}, reason {response.Reason}";
    }

    /// <summary>
    /// Keeps the buttons disabled while a call runs, and shows a refusal, a non-HTTPS URL or a
    /// time-out in the status line instead of failing.
    /// </summary>
    private async Task CallAsync(Func<Task> call)
    {
        // The chained assignment disables all three buttons, so no second call can start while one
        // runs.
        _save.Enabled = _activate.Enabled = _verify.Enabled = false;
        _status.Text = "Calling the licence service...";
        try
        {
            await call();
        }
        catch (TaskCanceledException)
        {
            _status.Text = "The licence service did not answer in time.";
        }
        catch (Exception ex) when (ex is HttpRequestException or InvalidOperationException)
        {
            // The exception's own message becomes the status line.
            _status.Text = ex.Message;
        }
        finally
        {
            // Runs on every outcome, so the buttons come back after a success, a caught failure or
            // an uncaught one.
            _save.Enabled = _activate.Enabled = _verify.Enabled = true;
        }
    }
}
