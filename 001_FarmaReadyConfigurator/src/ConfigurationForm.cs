/*
 * Shows a fixed-size Windows Forms dialog that collects SQL Server connection details for one of
 * two sources. It checks them by logging in as sa and querying the schema, then writes them as
 * JSON files under the machine-wide application data folder. The constructor fixes the file paths,
 * builds the controls and then reads the saved source choice. Setting the combo index fires
 * LoadSourceConfiguration, which resets the fields and fills them from that source's file. Saving
 * validates the input on the UI thread, runs ValidateAndStore on a worker thread, and then updates
 * the badge and starts a scheduled task. The configPath and configured fields are set when a
 * source is loaded, and the save path reads them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace FarmaReady.Configurator {
internal sealed class ConfigurationForm : Form {
    private readonly string installRoot;
    private readonly string farmaticConfigPath;
    private readonly string bitfarmaConfigPath;
    private readonly string sourcePath;
    private string configPath;
    private readonly Color orange = Color.FromArgb(226, 123, 28);
    private readonly Color ink = Color.FromArgb(45, 41, 37);
    private readonly Color muted = Color.FromArgb(126, 117, 109);
    private readonly Color green = Color.FromArgb(71, 112, 95);
    private readonly ComboBox sourceBox = new ComboBox();
    private readonly TextBox serverBox = new TextBox();
    private readonly TextBox databaseBox = new TextBox();
    private readonly TextBox passwordBox = new TextBox();
    private readonly TextBox clientIdBox = new TextBox();
    private readonly TextBox clientNameBox = new TextBox();
    private readonly Label statusLabel = new Label();
    private readonly Label configuredBadge = new Label();
    private readonly Button saveButton = new Button();
    private readonly Button openButton = new Button();
    private bool configured;

    public ConfigurationForm() {
        installRoot = Directory.GetParent(AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar)).FullName;
        // CommonApplicationData is one folder shared by every user of the machine, so all three
        // JSON files live in a single per-machine directory.
        string secretsDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Albetec", "FarmaReady", "secrets");
        farmaticConfigPath = Path.Combine(secretsDirectory, "farmatic.json");
        bitfarmaConfigPath = Path.Combine(secretsDirectory, "bitfarma.json");
        sourcePath = Path.Combine(secretsDirectory, "source.json");
        // This is only an initial value, because LoadSourceConfiguration reassigns it as soon as
        // the constructor selects a source.
        configPath = farmaticConfigPath;

        Text = "Configurar FarmaReady";
        ClientSize = new Size(680, 750);
        // Setting the minimum and maximum to the same size, together with FixedSingle and no
        // maximize box, keeps the outer window at exactly 696 by 789.
        MinimumSize = MaximumSize = new Size(696, 789);
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Color.FromArgb(247, 245, 242);
        Font = new Font("Segoe UI", 9.5f);
        MaximizeBox = false;
        FormBorderStyle = FormBorderStyle.FixedSingle;
        // If the icon cannot be extracted, the exception is swallowed and the form keeps its
        // default icon.
        try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch {}

        // This must run first, because LoadExistingConfiguration sets SelectedIndex, which needs
        // the combo items and raises a handler that writes to every field control.
        BuildInterface();
        LoadExistingConfiguration();
    }

    private void BuildInterface() {
        HeaderPanel header = new HeaderPanel { Dock = DockStyle.Top, Height = 145 };
        Controls.Add(header);

        PictureBox logo = new PictureBox {
            Location = new Point(36, 31), Size = new Size(76, 76), SizeMode = PictureBoxSizeMode.Zoom,
            BackColor = Color.Transparent
        };
        // If the embedded resource is absent, the stream is null and the logo stays empty. The
        // image is copied into a new Bitmap so that both the stream and the decoded image can be
        // disposed while the copy stays usable.
        using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("AlbetecLogo.png"))
        if (stream != null) {
            using (Image image = Image.FromStream(stream)) logo.Image = new Bitmap(image);
        }
        header.Controls.Add(logo);
        header.Controls.Add(LabelAt("FarmaReady", 130, 30, 430, 35, 23, FontStyle.Bold, Color.White));
        header.Controls.Add(LabelAt("Conexión segura con Farmatic o BitFarma", 132, 67, 430, 25, 11, FontStyle.Regular, Color.FromArgb(228, 218, 209)));
        Label brand = LabelAt("UN PRODUCTO DE ALBETEC SISTEMAS INFORMÁTICOS", 132, 99, 450, 18, 8, FontStyle.Bold, Color.FromArgb(247, 181, 111));
        header.Controls.Add(brand);

        Panel card = new Panel { Location = new Point(32, 170), Size = new Size(616, 530), BackColor = Color.White, Padding = new Padding(28) };
        Controls.Add(card);

        Label step = LabelAt("CONFIGURACIÓN INICIAL", 28, 24, 260, 20, 8.5f, FontStyle.Bold, orange);
        card.Controls.Add(step);
        configuredBadge.Location = new Point(383, 20);
        configuredBadge.Size = new Size(200, 28);
        configuredBadge.TextAlign = ContentAlignment.MiddleCenter;
        configuredBadge.Font = new Font("Segoe UI", 8.5f, FontStyle.Bold);
        configuredBadge.BackColor = Color.FromArgb(229, 240, 234);
        configuredBadge.ForeColor = green;
        configuredBadge.Visible = false;
        card.Controls.Add(configuredBadge);

        card.Controls.Add(LabelAt("Conecta FarmaReady con tu farmacia", 28, 55, 540, 34, 18, FontStyle.Bold, ink));
        card.Controls.Add(LabelAt("Elige el programa. La contraseña queda guardada únicamente en este equipo.", 28, 92, 545, 24, 9.5f, FontStyle.Regular, muted));

        card.Controls.Add(LabelAt("Programa de gestión", 28, 122, 250, 20, 9f, FontStyle.Bold, ink));
        sourceBox.Location = new Point(28, 145);
        sourceBox.Size = new Size(555, 29);
        sourceBox.DropDownStyle = ComboBoxStyle.DropDownList;
        sourceBox.Font = new Font("Segoe UI", 10.5f);
        sourceBox.Items.AddRange(new object[] { "Farmatic", "BitFarma" });
        // This fires on every index change, including the one made in code by
        // LoadExistingConfiguration. Switching sources therefore always discards what was typed.
        sourceBox.SelectedIndexChanged += (s, e) => LoadSourceConfiguration();
        card.Controls.Add(sourceBox);

        AddHalfField(card, "Identificador de cliente", clientIdBox, 28, 185, "Ej.: FAR-001");
        AddHalfField(card, "Nombre de farmacia / cliente", clientNameBox, 306, 185, "Visible en el dashboard");
        AddHalfField(card, "Servidor", serverBox, 28, 255, "Se detecta automáticamente");
        AddHalfField(card, "Base de datos", databaseBox, 306, 255, "Según el programa elegido");
        AddField(card, "Contraseña del usuario sa", passwordBox, 325, "Solo necesaria la primera vez o si cambia");
        passwordBox.UseSystemPasswordChar = true;
        CheckBox showPassword = new CheckBox {
            Text = "Mostrar", AutoSize = true, Location = new Point(493, 355), ForeColor = muted, BackColor = Color.White
        };
        showPassword.CheckedChanged += (s, e) => passwordBox.UseSystemPasswordChar = !showPassword.Checked;
        card.Controls.Add(showPassword);
        // A control added later sits behind the earlier ones, and this box lies over the password field.
        showPassword.BringToFront();

        Panel safe = new Panel { Location = new Point(28, 393), Size = new Size(360, 58), BackColor = Color.FromArgb(242, 247, 244) };
        safe.Controls.Add(LabelAt("✓", 13, 14, 24, 24, 13, FontStyle.Bold, green));
        safe.Controls.Add(LabelAt("Lectura protegida", 43, 9, 280, 20, 9, FontStyle.Bold, green));
        safe.Controls.Add(LabelAt("No se extraen pacientes ni clientes identificables.", 43, 29, 300, 18, 8, FontStyle.Regular, muted));
        card.Controls.Add(safe);

        saveButton.Text = "Conectar";
        saveButton.Location = new Point(402, 393);
        saveButton.Size = new Size(181, 58);
        saveButton.BackColor = orange;
        saveButton.ForeColor = Color.White;
        saveButton.FlatStyle = FlatStyle.Flat;
        saveButton.FlatAppearance.BorderSize = 0;
        saveButton.Font = new Font("Segoe UI", 9.5f, FontStyle.Bold);
        saveButton.Cursor = Cursors.Hand;
        // The async lambda is an async void event handler, so SaveConfigurationAsync catches its
        // own exceptions rather than letting them escape here.
        saveButton.Click += async (s, e) => await SaveConfigurationAsync();
        card.Controls.Add(saveButton);

        statusLabel.Location = new Point(28, 477);
        statusLabel.Size = new Size(370, 24);
        statusLabel.ForeColor = muted;
        statusLabel.Text = "Solo tendrás que realizar este paso una vez.";
        card.Controls.Add(statusLabel);

        openButton.Text = "Abrir dashboard";
        openButton.Location = new Point(432, 471);
        openButton.Size = new Size(151, 32);
        openButton.BackColor = Color.White;
        openButton.ForeColor = green;
        openButton.FlatStyle = FlatStyle.Flat;
        openButton.FlatAppearance.BorderColor = Color.FromArgb(194, 218, 206);
        openButton.Visible = false;
        openButton.Cursor = Cursors.Hand;
        // Opens the local HTTP address through the shell, so the user's default browser handles
        // it.
        openButton.Click += (s, e) => Process.Start(new ProcessStartInfo("http://localhost:8787/") { UseShellExecute = true });
        card.Controls.Add(openButton);

        Controls.Add(LabelAt("Después, FarmaReady arrancará y se actualizará automáticamente con Windows.", 76, 714, 530, 20, 9, FontStyle.Regular, muted));
    }

    /// <summary>
    /// Positions are relative to the parent control, and each label gets its own Font instance.
    /// </summary>
    private Label LabelAt(string text, int x, int y, int width, int height, float size, FontStyle style, Color color) {
        return new Label {
            Text = text, Location = new Point(x, y), Size = new Size(width, height),
            Font = new Font("Segoe UI", size, style), ForeColor = color, BackColor = Color.Transparent
        };
    }

    /// <summary>
    /// The hint sits right-aligned on the same row as the label, and the box is full width, 25
    /// pixels below the label's top.
    /// </summary>
    private void AddField(Control parent, string label, TextBox box, int y, string hint) {
        parent.Controls.Add(LabelAt(label, 28, y, 250, 22, 9f, FontStyle.Bold, ink));
        Label hintLabel = LabelAt(hint, 330, y + 2, 252, 20, 8f, FontStyle.Regular, muted);
        hintLabel.TextAlign = ContentAlignment.TopRight;
        parent.Controls.Add(hintLabel);
        box.Location = new Point(28, y + 25);
        box.Size = new Size(555, 29);
        box.Font = new Font("Segoe UI", 11f);
        box.BorderStyle = BorderStyle.FixedSingle;
        parent.Controls.Add(box);
    }

    /// <summary>
    /// The hint sits under the label and the box 38 pixels below its top. The two columns at x 28
    /// and x 306 are each 250 pixels wide.
    /// </summary>
    private void AddHalfField(Control parent, string label, TextBox box, int x, int y, string hint) {
        parent.Controls.Add(LabelAt(label, x, y, 250, 20, 9f, FontStyle.Bold, ink));
        Label hintLabel = LabelAt(hint, x, y + 20, 250, 16, 7.5f, FontStyle.Regular, muted);
        parent.Controls.Add(hintLabel);
        box.Location = new Point(x, y + 38);
        box.Size = new Size(250, 29);
        box.Font = new Font("Segoe UI", 11f);
        box.BorderStyle = BorderStyle.FixedSingle;
        parent.Controls.Add(box);
    }

    /// <summary>
    /// Any failure, such as a missing file, bad JSON or a non-object root, is swallowed and leaves
    /// the first source selected.
    /// </summary>
    private void LoadExistingConfiguration() {
        string selected = "farmatic";
        try {
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            Dictionary<string, object> source = serializer.Deserialize<Dictionary<string, object>>(File.ReadAllText(sourcePath, Encoding.UTF8));
            if (source.ContainsKey("source")) selected = Convert.ToString(source["source"]);
        } catch { }
        // The comparison ignores case, and any other value, or none, gives index 0. SelectedIndex
        // starts at -1, so this assignment always changes it and fires the handler that loads the
        // chosen source.
        sourceBox.SelectedIndex = string.Equals(selected, "bitfarma", StringComparison.OrdinalIgnoreCase) ? 1 : 0;
    }

    /// <summary>
    /// Everything is reset to that source's defaults before the file is read, so values from the
    /// previously selected source never carry over. The stored password is never put back into the
    /// box; an empty box on save means the stored one is reused.
    /// </summary>
    private void LoadSourceConfiguration() {
        bool bitfarma = sourceBox.SelectedIndex == 1;
        configPath = bitfarma ? bitfarmaConfigPath : farmaticConfigPath;
        serverBox.Text = bitfarma ? ".\\BITFARMA" : "localhost";
        databaseBox.Text = bitfarma ? "bfGestion" : "Farmatic";
        clientIdBox.Clear();
        clientNameBox.Clear();
        passwordBox.Clear();
        configured = false;
        configuredBadge.Visible = false;
        openButton.Visible = false;
        statusLabel.Text = "Solo tendrás que realizar este paso una vez.";
        statusLabel.ForeColor = muted;
        saveButton.Text = "Conectar con " + (bitfarma ? "BitFarma" : "Farmatic");

        // With no file, configured stays false, so saving will require a password.
        if (!File.Exists(configPath)) return;
        try {
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            Dictionary<string, object> current = serializer.Deserialize<Dictionary<string, object>>(File.ReadAllText(configPath, Encoding.UTF8));
            // A missing key keeps the default placed in the box above.
            if (current.ContainsKey("server")) serverBox.Text = Convert.ToString(current["server"]);
            if (current.ContainsKey("database")) databaseBox.Text = Convert.ToString(current["database"]);
            if (current.ContainsKey("clientId")) clientIdBox.Text = Convert.ToString(current["clientId"]);
            if (current.ContainsKey("clientName")) clientNameBox.Text = Convert.ToString(current["clientName"]);
            configured = true;
            configuredBadge.Text = "✓ CONEXIÓN CONFIGURADA";
            configuredBadge.Visible = true;
            saveButton.Text = "Actualizar " + (bitfarma ? "BitFarma" : "Farmatic");
            statusLabel.Text = "FarmaReady ya está configurado en este equipo.";
            statusLabel.ForeColor = green;
            openButton.Visible = true;
        } catch {
            statusLabel.Text = "La configuración anterior no se puede leer. Introduce de nuevo la contraseña.";
            statusLabel.ForeColor = Color.FromArgb(184, 73, 53);
        }
    }

    private async Task SaveConfigurationAsync() {
        string server = serverBox.Text.Trim();
        string database = databaseBox.Text.Trim();
        // The password is deliberately not trimmed, because leading or trailing spaces may belong
        // to it.
        string password = passwordBox.Text;
        string clientId = clientIdBox.Text.Trim();
        string clientName = clientNameBox.Text.Trim();
        bool bitfarma = sourceBox.SelectedIndex == 1;
        string source = bitfarma ? "BitFarma" : "Farmatic";

        // These values are concatenated into a connection string, so only letters, digits and a
        // few separators are accepted. For example ".\\INSTANCE" or "host,1433" pass, while
        // anything containing ';' or '=' fails.
        if (!Regex.IsMatch(server, @"^[A-Za-z0-9_.\\,-]+$") || !Regex.IsMatch(database, @"^[A-Za-z0-9_]+$")) { ShowError("Revisa el servidor y el nombre de la base de datos."); return; }
        // The client identifier may be empty, since the pattern allows 0 to 50 characters. The
        // name may be empty or up to 100 characters.
        if (!Regex.IsMatch(clientId, @"^[A-Za-z0-9_.-]{0,50}$") || clientName.Length > 100) { ShowError("Revisa el identificador y el nombre del cliente."); return; }
        // A blank password is only accepted when a readable file was loaded; ValidateAndStore then
        // reads the stored password instead.
        if (string.IsNullOrEmpty(password) && !configured) { ShowError("Introduce la contraseña del usuario sa."); return; }

        // Disabling the inputs and the button keeps a second click from starting an overlapping
        // save while the worker runs.
        SetBusy(true, "Comprobando la conexión con " + source + "…");
        try {
            // The worker gets plain copies of the values, not the controls. The await resumes on
            // the UI thread, so the control updates below run there.
            await Task.Run(() => ValidateAndStore(server, database, password, clientId, clientName, bitfarma));
            // Once the password is written to disk, the box is cleared; later saves with an empty
            // box reuse the file.
            passwordBox.Clear();
            configured = true;
            configuredBadge.Text = "✓ CONEXIÓN CONFIGURADA";
            configuredBadge.Visible = true;
            saveButton.Text = "Actualizar " + source;
            statusLabel.Text = "Conexión guardada. FarmaReady ya está listo.";
            statusLabel.ForeColor = green;
            openButton.Visible = true;
            TriggerRefresh();
        } catch (Exception error) {
            ShowError(FriendlyError(error));
        } finally {
            // This runs on success and on failure. The null text is ignored when busy is false, so
            // the status keeps the success or error message set above.
            SetBusy(false, null);
        }
    }

    /// <summary>
    /// The order matters: resolve the password, prove the connection and schema, then restrict the
    /// folder, write the connection file, and only then record the source choice. Any exception
    /// before the writes leaves every file unchanged.
    /// </summary>
    private void ValidateAndStore(string server, string database, string password, string clientId, string clientName, bool bitfarma) {
        // If the existing file cannot be read or parsed here, the exception reaches FriendlyError
        // and its message is shown.
        if (string.IsNullOrEmpty(password) && File.Exists(configPath)) {
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            Dictionary<string, object> current = serializer.Deserialize<Dictionary<string, object>>(File.ReadAllText(configPath, Encoding.UTF8));
            if (current.ContainsKey("password")) password = Convert.ToString(current["password"]);
        }
        if (string.IsNullOrEmpty(password)) throw new InvalidOperationException("No se encuentra la contraseña guardada. Introdúcela de nuevo.");

        // SqlCredential takes a SecureString that has been made read-only, so the plain string is
        // copied in character by character and then frozen.
        using (SecureString secure = new SecureString()) {
            foreach (char c in password) secure.AppendChar(c);
            secure.MakeReadOnly();
            System.Data.SqlClient.SqlCredential credential = new System.Data.SqlClient.SqlCredential("sa", secure);
            // User and password stay out of this string because SqlCredential cannot be combined
            // with those connection-string keywords. They are supplied through
            // connection.Credential instead.
            string connectionString = "Data Source=" + server + ";Initial Catalog=" + database + ";Encrypt=False;TrustServerCertificate=True;Application Name=FarmaReady.ReadOnly;ApplicationIntent=ReadOnly";
            using (System.Data.SqlClient.SqlConnection connection = new System.Data.SqlClient.SqlConnection(connectionString)) {
                connection.Credential = credential;
                connection.Open();
                using (System.Data.SqlClient.SqlCommand command = connection.CreateCommand()) {
                    // Each query may run for up to 10 seconds. The connection itself uses the
                    // default login timeout.
                    command.CommandTimeout = 10;
                    // For index 1 the query counts distinct matching table names, and all three
                    // must exist. For index 0 it counts columns across five tables, and at least
                    // 16 are needed.
                    command.CommandText = bitfarma
                        ? "SELECT COUNT(DISTINCT TABLE_NAME) FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_NAME IN ('VTCabVenta','VTLinVenta','STStock');"
                        : "SELECT COUNT(*) FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME IN ('Venta','LineaVenta','Articu','Familia','Vendedor');";
                    int required = bitfarma ? 3 : 16;
                    if (Convert.ToInt32(command.ExecuteScalar()) < required) throw new InvalidOperationException("La base seleccionada no contiene el esquema esperado de " + (bitfarma ? "BitFarma" : "Farmatic") + ".");
                    if (bitfarma) {
                        // DB_ID returns NULL for a database it cannot find on the instance, so
                        // this yields 1 only when both named databases are present.
                        command.CommandText = "SELECT CASE WHEN DB_ID('bfHistorico') IS NOT NULL AND DB_ID('bfCatalogo') IS NOT NULL THEN 1 ELSE 0 END";
                        if (Convert.ToInt32(command.ExecuteScalar()) != 1) throw new InvalidOperationException("BitFarma necesita las bases bfHistorico y bfCatalogo en la misma instancia.");
                    }
                }
            }
        }

        string directory = Path.GetDirectoryName(configPath);
        // CreateDirectory does nothing if the folder already exists, so the ACL below is reapplied
        // on every save.
        Directory.CreateDirectory(directory);
        DirectorySecurity access = new DirectorySecurity();
        // Protecting the ACL and dropping inherited entries leaves only the two explicit rules
        // added next.
        access.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
        // These are the well-known SIDs for LocalSystem and the built-in Administrators group.
        AddFullControl(access, "S-1-5-18");
        AddFullControl(access, "S-1-5-32-544");
        Directory.SetAccessControl(directory, access);

        Dictionary<string, object> settings = new Dictionary<string, object> {
            { "server", server }, { "database", database }, { "user", "sa" }, { "password", password },
            { "applicationIntent", "ReadOnly" }, { "clientId", clientId }, { "clientName", clientName }
        };
        // The JSON is written to a sibling .tmp file first and then put in place, so the real file
        // is never left half-written.
        string temporaryPath = configPath + ".tmp";
        File.WriteAllText(temporaryPath, new JavaScriptSerializer().Serialize(settings), new UTF8Encoding(false));

        // File.Replace requires the destination to exist, hence the Move when it does not. A null
        // backup name means no backup copy is kept.
        if (File.Exists(configPath)) File.Replace(temporaryPath, configPath, null);
        else File.Move(temporaryPath, configPath);

        // The source choice is written last, so it only ever names a source whose connection file
        // has just been saved.
        string sourceTemporaryPath = sourcePath + ".tmp";
        Dictionary<string, object> sourceSettings = new Dictionary<string, object> { { "source", bitfarma ? "bitfarma" : "farmatic" } };
        File.WriteAllText(sourceTemporaryPath, new JavaScriptSerializer().Serialize(sourceSettings), new UTF8Encoding(false));
        if (File.Exists(sourcePath)) File.Replace(sourceTemporaryPath, sourcePath, null);
        else File.Move(sourceTemporaryPath, sourcePath);
    }

    /// <summary>
    /// The inheritance flags make each rule apply to the folder and to the subfolders and files
    /// created inside it.
    /// </summary>
    private static void AddFullControl(DirectorySecurity access, string sid) {
        access.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(sid), FileSystemRights.FullControl,
            InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));
    }

    /// <summary>
    /// The named scheduled task is started without waiting for it. Any failure to launch schtasks
    /// is swallowed, and its exit code is never checked.
    /// </summary>
    private void TriggerRefresh() {
        try {
            Process.Start(new ProcessStartInfo {
                FileName = Path.Combine(Environment.SystemDirectory, "schtasks.exe"),
                Arguments = "/Run /TN \"FarmaReady Farmatic Sync\"",
                CreateNoWindow = true, UseShellExecute = false, WindowStyle = ProcessWindowStyle.Hidden
            });
        } catch { }
    }

    private void SetBusy(bool busy, string text) {
        // The chained assignment gives every input and the save button the same Enabled value.
        sourceBox.Enabled = serverBox.Enabled = databaseBox.Enabled = passwordBox.Enabled = clientIdBox.Enabled = clientNameBox.Enabled = saveButton.Enabled = !busy;
        Cursor = busy ? Cursors.WaitCursor : Cursors.Default;
        if (busy) { statusLabel.Text = text; statusLabel.ForeColor = orange; }
    }

    /// <summary>
    /// The same red is used in LoadSourceConfiguration when a saved file cannot be read.
    /// </summary>
    private void ShowError(string message) {
        statusLabel.Text = message;
        statusLabel.ForeColor = Color.FromArgb(184, 73, 53);
    }

    /// <summary>
    /// The innermost exception is used, unless a SqlException is met on the way. Any SqlException
    /// becomes one generic hint, and other messages, such as the schema errors above, are shown as
    /// they are.
    /// </summary>
    private static string FriendlyError(Exception error) {
        Exception root = error;
        while (root.InnerException != null && !(root is System.Data.SqlClient.SqlException)) root = root.InnerException;
        // A SqlException stops the unwrapping loop, so even one wrapped inside another exception
        // produces this single hint instead of its own message.
        if (root is System.Data.SqlClient.SqlException) return "No se pudo conectar. Comprueba la contraseña, el servidor y que SQL Server esté iniciado.";
        return root.Message;
    }
}
}
