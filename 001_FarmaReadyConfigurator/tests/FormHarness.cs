using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using SqlServerStandIn;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FarmaReady.Configurator.Tests {
/// <summary>
/// Opens the form as Program does and reaches its controls by their field names.
/// </summary>
internal static class FormHarness {
    public static readonly string SecretsDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Albetec", "FarmaReady", "secrets");

    public static ConfigurationForm Open() {
        Application.EnableVisualStyles();
        ConfigurationForm form = new ConfigurationForm();
        form.Show();
        return form;
    }

    public static T Field<T>(ConfigurationForm form, string name) {
        return (T)typeof(ConfigurationForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
    }

    public static string Text(ConfigurationForm form, string name) {
        return Field<Control>(form, name).Text;
    }

    /// <summary>
    /// Clicks "Conectar" and pumps this thread's messages until the save's continuation has run
    /// and re-enabled the button, then returns the status line.
    /// </summary>
    public static string Save(ConfigurationForm form) {
        SynchronizationContext previous = SynchronizationContext.Current;
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        try {
            Button save = Field<Button>(form, "saveButton");
            save.PerformClick();
            Stopwatch clock = Stopwatch.StartNew();
            while (!save.Enabled) {
                Assert.True(clock.Elapsed < TimeSpan.FromSeconds(60), "the save did not finish");
                Application.DoEvents();
                Thread.Sleep(10);
            }
            return Text(form, "statusLabel");
        } finally {
            SynchronizationContext.SetSynchronizationContext(previous);
        }
    }

    public static void Store(string file, string json) {
        Directory.CreateDirectory(SecretsDirectory);
        File.WriteAllText(Path.Combine(SecretsDirectory, file), json);
    }
}

/// <summary>
/// Empties the secrets folder for one test and puts back what was there, down to the folders
/// themselves when the test created them.
/// </summary>
public sealed class SecretsSnapshot : IDisposable {
    private readonly string firstMissing;
    private readonly Dictionary<string, byte[]> saved = new Dictionary<string, byte[]>();

    public SecretsSnapshot() {
        for (string folder = FormHarness.SecretsDirectory; !Directory.Exists(folder); folder = Path.GetDirectoryName(folder)) firstMissing = folder;
        if (firstMissing != null) return;
        foreach (string file in Directory.GetFiles(FormHarness.SecretsDirectory)) {
            saved[file] = File.ReadAllBytes(file);
            File.Delete(file);
        }
    }

    public void Dispose() {
        if (firstMissing != null) {
            if (Directory.Exists(firstMissing)) Directory.Delete(firstMissing, true);
            return;
        }
        foreach (string file in Directory.GetFiles(FormHarness.SecretsDirectory)) File.Delete(file);
        foreach (KeyValuePair<string, byte[]> file in saved) File.WriteAllBytes(file.Key, file.Value);
    }
}

/// <summary>
/// The stand-in with instance.json, on a free port and holding the browser's UDP 1434, shared
/// by the tests that log in.
/// </summary>
public sealed class StandInFixture : IDisposable {
    public const string Password = "Farma-2026!";
    public static readonly string Catalog = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "instance.json");
    public readonly StandInServer Server = new StandInServer(Catalog, 0, Password, answerBrowser: true);

    public void Dispose() {
        Server.Dispose();
    }
}
}
