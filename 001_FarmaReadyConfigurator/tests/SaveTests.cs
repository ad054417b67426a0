/*
 * Save is driven through the form as a user would, and the status line is compared. The server
 * comes from StandInFixture, which the class shares through IClassFixture, while each test gets
 * its own SecretsSnapshot. The cases move step by step through the save: input checks, login, the
 * schema check, BitFarma's sibling databases and, last, the folder ACL.
 */
using System;
using System.IO;
using System.Windows.Forms;
using SqlServerStandIn;
using Xunit;

namespace FarmaReady.Configurator.Tests {
public class SaveTests : IClassFixture<StandInFixture>, IDisposable {
    /// <summary>
    /// The one message expected for a failed login.
    /// </summary>
    private const string ConnectionHint = "No se pudo conectar. Comprueba la contraseña, el servidor y que SQL Server esté iniciado.";
    private readonly SecretsSnapshot snapshot = new SecretsSnapshot();
    /// <summary>
    /// xUnit builds the fixture once for the class, so all tests here talk to the same server and
    /// port.
    /// </summary>
    private readonly StandInFixture standIn;

    public SaveTests(StandInFixture standIn) {
        this.standIn = standIn;
    }

    public void Dispose() {
        snapshot.Dispose();
    }

    /// <summary>
    /// Opens a fresh form, picks the program (true selects index 1, BitFarma), fills the three
    /// boxes and returns the status line once the save has finished; the form is disposed
    /// afterwards.
    /// </summary>
    private static string Save(bool bitfarma, string server, string database, string password) {
        using (ConfigurationForm form = FormHarness.Open()) {
            FormHarness.Field<ComboBox>(form, "sourceBox").SelectedIndex = bitfarma ? 1 : 0;
            FormHarness.Field<TextBox>(form, "serverBox").Text = server;
            FormHarness.Field<TextBox>(form, "databaseBox").Text = database;
            FormHarness.Field<TextBox>(form, "passwordBox").Text = password;
            return FormHarness.Save(form);
        }
    }

    /// <summary>
    /// A semicolon in the server name and an empty password each produce an input-check message.
    /// </summary>
    [Theory]
    [InlineData("a;b", "x", "Revisa el servidor y el nombre de la base de datos.")]
    [InlineData("localhost", "", "Introduce la contraseña del usuario sa.")]
    public void InputChecksStopBeforeAnyConnection(string server, string password, string expected) {
        Assert.Equal(expected, Save(false, server, "Farmatic", password));
    }

    [Fact]
    public void AWrongPasswordGivesTheConnectionHint() {
        // The "host,port" form addresses the fixture's TCP port directly; with a port of 51234,
        // for example, the server text is "localhost,51234".
        Assert.Equal(ConnectionHint, Save(false, "localhost," + standIn.Server.Port, "Farmatic", "wrong"));
    }

    [Fact]
    public void ADatabaseWithoutTheFarmaticTablesFailsTheSchemaCheck() {
        // The login succeeds, but bfGestion lacks the Farmatic tables.
        Assert.Equal("La base seleccionada no contiene el esquema esperado de Farmatic.", Save(false, "localhost," + standIn.Server.Port, "bfGestion", StandInFixture.Password));
    }

    [Fact]
    public void BitFarmaNeedsItsSiblingDatabases() {
        string catalog = Path.GetTempFileName();
        // Quotes are part of the search text, so only the exact catalog name bfHistorico becomes
        // bfOtro and the instance lacks that sibling.
        File.WriteAllText(catalog, File.ReadAllText(StandInFixture.Catalog).Replace("\"bfHistorico\"", "\"bfOtro\""));
        try {
            // A second server with a free port and no browser answer; it is disposed before its
            // catalog file is deleted.
            using (StandInServer server = new StandInServer(catalog, 0, StandInFixture.Password, answerBrowser: false)) {
                Assert.Equal("BitFarma necesita las bases bfHistorico y bfCatalogo en la misma instancia.", Save(true, "localhost," + server.Port, "bfGestion", StandInFixture.Password));
            }
        } finally {
            File.Delete(catalog);
        }
    }

    // Both checks pass, and the save then replaces the folder's ACL. Mono has no
    // Directory.SetAccessControl and throws PlatformNotSupportedException there, so on this host
    // the save ends with that message and no file is written.
    [Fact]
    public void TheRightPasswordAndSchemaReachTheFolderAcl() {
        Assert.Equal("Operation is not supported on this platform.", Save(false, "localhost," + standIn.Server.Port, "Farmatic", StandInFixture.Password));
        Assert.False(File.Exists(Path.Combine(FormHarness.SecretsDirectory, "farmatic.json")));
    }

    // The named instance is found through the browser on UDP 1434, and the stored password is
    // used because the box is left empty; the save again stops at the ACL on this host.
    [Fact]
    public void AStoredBitFarmaConnectionIsCheckedWithItsStoredPassword() {
        // The JSON escape yields the server .\BITFARMA, which only the browser on UDP 1434 can
        // resolve.
        string stored = "{\"server\":\".\\\\BITFARMA\",\"database\":\"bfGestion\",\"password\":\"" + StandInFixture.Password + "\"}";
        FormHarness.Store("source.json", "{\"source\":\"bitfarma\"}");
        FormHarness.Store("bitfarma.json", stored);
        using (ConfigurationForm form = FormHarness.Open()) {
            Assert.Equal(".\\BITFARMA", FormHarness.Text(form, "serverBox"));
            Assert.Equal("Operation is not supported on this platform.", FormHarness.Save(form));
        }
        // The failed save leaves the stored file byte-for-byte unchanged.
        Assert.Equal(stored, File.ReadAllText(Path.Combine(FormHarness.SecretsDirectory, "bitfarma.json")));
    }
}
}
