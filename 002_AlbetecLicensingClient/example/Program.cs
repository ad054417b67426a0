using Albetec.Licensing.Client;

namespace Albetec.Licensing.Client.Example;

/// <summary>
/// The caller's part: options from the arguments, an activation when a code is given, then a
/// validation. Arguments: server base URL, a file with the lease public key (JWK), and optionally
/// an activation code.
/// </summary>
internal static class Program
{
    private static async Task<int> Main(string[] args)
    {
        if (args.Length < 2)
        {
            Console.Error.WriteLine("uso: Albetec.Licensing.Client.Example URL_SERVIDOR FICHERO_CLAVE_JWK [CODIGO_ACTIVACION]");
            return 2;
        }

        var options = new LicensingOptions
        {
            ServerBaseUrl = args[0],
            ApplicationCode = "FARMAREADY",
            AppVersion = "1.0.0",
            LeasePublicKeyJson = File.ReadAllText(args[1])
        };
        try
        {
            using var client = new LicensingClient(options);
            if (args.Length > 2)
                Print("Activacion", await client.ActivateAsync(args[2]));
            Print("Validacion", await client.ValidateAsync());
            return 0;
        }
        catch (PlatformNotSupportedException ex)
        {
            // The library refuses any platform other than Windows before it touches storage.
            Console.Error.WriteLine(ex.Message);
            return 1;
        }
    }

    private static void Print(string step, LicenseValidationResult result)
        => Console.WriteLine($"{step}: State={result.State}; Reason={result.Reason}; Warning={result.Warning}");
}
