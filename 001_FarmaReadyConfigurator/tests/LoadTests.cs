/*
 * Each test runs with the secrets folder emptied and restored by a SecretsSnapshot, opens the form
 * through FormHarness, and reads controls by their field names. Stored JSON files are written
 * first where a test needs them, so the assertions show how the form turns stored files into the
 * initial field values, the button caption and the badge. The tests also show how that state
 * changes when the program combo is switched or the password checkbox is toggled.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace FarmaReady.Configurator.Tests {
public class LoadTests : IDisposable {
    /// <summary>
    /// A field initializer, so the snapshot is taken before each test body runs (xUnit builds one
    /// instance per test), and Dispose puts the folder back afterwards.
    /// </summary>
    private readonly SecretsSnapshot snapshot = new SecretsSnapshot();

    public void Dispose() {
        snapshot.Dispose();
    }

    [Fact]
    public void OpensOnFarmaticDefaultsWhenNothingIsStored() {
        using (ConfigurationForm form = FormHarness.Open()) {
            // The header band must be the form's first child control.
            Assert.IsType<HeaderPanel>(form.Controls[0]);
            Assert.Equal("Farmatic", FormHarness.Text(form, "sourceBox"));
            Assert.Equal("localhost", FormHarness.Text(form, "serverBox"));
            Assert.Equal("Farmatic", FormHarness.Text(form, "databaseBox"));
            Assert.Equal("Conectar con Farmatic", FormHarness.Text(form, "saveButton"));
            // The badge only shows for a stored connection, and none exists here.
            Assert.False(FormHarness.Field<Label>(form, "configuredBadge").Visible);
        }
    }

    [Fact]
    public void OpensOnTheStoredProgramWithItsStoredConnection() {
        // source.json picks BitFarma as the program to open on, and bitfarma.json supplies its
        // connection.
        FormHarness.Store("source.json", "{\"source\":\"bitfarma\"}");
        // In the C# literal, four backslashes become two in the JSON, which parse to one, so the
        // stored server is FARMACIA\BITFARMA, as read back below.
        FormHarness.Store("bitfarma.json", "{\"server\":\"FARMACIA\\\\BITFARMA\",\"database\":\"bfGestion\",\"password\":\"x\",\"clientId\":\"FAR-001\",\"clientName\":\"Farmacia Sol\"}");
        using (ConfigurationForm form = FormHarness.Open()) {
            Assert.Equal("BitFarma", FormHarness.Text(form, "sourceBox"));
            Assert.Equal("FARMACIA\\BITFARMA", FormHarness.Text(form, "serverBox"));
            Assert.Equal("bfGestion", FormHarness.Text(form, "databaseBox"));
            Assert.Equal("FAR-001", FormHarness.Text(form, "clientIdBox"));
            Assert.Equal("Farmacia Sol", FormHarness.Text(form, "clientNameBox"));
            // The stored password is not shown again; the box stays empty.
            Assert.Equal("", FormHarness.Text(form, "passwordBox"));
            Assert.Equal("✓ CONEXIÓN CONFIGURADA", FormHarness.Text(form, "configuredBadge"));
            Assert.Equal("Actualizar BitFarma", FormHarness.Text(form, "saveButton"));
            Assert.True(FormHarness.Field<Button>(form, "openButton").Visible);
        }
    }

    [Fact]
    public void AnUnreadableFileAsksForThePasswordAgain() {
        // An unparseable farmatic.json for the default program.
        FormHarness.Store("farmatic.json", "{ not json");
        using (ConfigurationForm form = FormHarness.Open()) {
            Assert.StartsWith("La configuración anterior no se puede leer", FormHarness.Text(form, "statusLabel"));
            Assert.Equal(Color.FromArgb(184, 73, 53), FormHarness.Field<Label>(form, "statusLabel").ForeColor);
            Assert.False(FormHarness.Field<Label>(form, "configuredBadge").Visible);
            // The unreadable file gives no stored password, so a save with an empty box stops at
            // the password check.
            Assert.Equal("Introduce la contraseña del usuario sa.", FormHarness.Save(form));
        }
    }

    [Fact]
    public void SwitchingProgramLoadsItsDefaultsOrItsOwnFile() {
        // The file has no database key, so the program's default name has to fill that box.
        FormHarness.Store("bitfarma.json", "{\"server\":\"localhost,1500\",\"clientId\":\"FAR-002\"}");
        using (ConfigurationForm form = FormHarness.Open()) {
            ComboBox source = FormHarness.Field<ComboBox>(form, "sourceBox");
            // Index 1 is BitFarma and index 0 is Farmatic, matching the captions asserted below.
            source.SelectedIndex = 1;
            Assert.Equal("localhost,1500", FormHarness.Text(form, "serverBox"));
            Assert.Equal("bfGestion", FormHarness.Text(form, "databaseBox"));
            Assert.Equal("FAR-002", FormHarness.Text(form, "clientIdBox"));
            Assert.Equal("Actualizar BitFarma", FormHarness.Text(form, "saveButton"));
            source.SelectedIndex = 0;
            Assert.Equal("localhost", FormHarness.Text(form, "serverBox"));
            Assert.Equal("Farmatic", FormHarness.Text(form, "databaseBox"));
            // No farmatic.json exists, so the client id comes back empty rather than carrying over
            // FAR-002.
            Assert.Equal("", FormHarness.Text(form, "clientIdBox"));
            Assert.Equal("Conectar con Farmatic", FormHarness.Text(form, "saveButton"));
            source.SelectedIndex = 1;
            // An unsaved edit is lost when switching away and back, because the program's file is
            // read again.
            FormHarness.Field<TextBox>(form, "serverBox").Text = ".\\BITFARMA";
            source.SelectedIndex = 0;
            source.SelectedIndex = 1;
            Assert.Equal("localhost,1500", FormHarness.Text(form, "serverBox"));
        }
    }

    [Fact]
    public void MostrarLiesOverThePasswordBoxAndShowsThePassword() {
        using (ConfigurationForm form = FormHarness.Open()) {
            TextBox password = FormHarness.Field<TextBox>(form, "passwordBox");
            Control card = password.Parent;
            CheckBox show = card.Controls.OfType<CheckBox>().Single();
            // A point 4 px inside the checkbox's left edge, at half its height, must hit-test to
            // the checkbox itself on the card, not to any control under it.
            Assert.Same(show, card.GetChildAtPoint(new Point(show.Left + 4, show.Top + show.Height / 2)));
            Assert.True(password.UseSystemPasswordChar);
            show.Checked = true;
            Assert.False(password.UseSystemPasswordChar);
            show.Checked = false;
            Assert.True(password.UseSystemPasswordChar);
        }
    }
}
}
