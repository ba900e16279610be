/*
 * Couples the remote licence client with the registry key store behind one shared instance that
 * uses a single static HTTP client. CheckAsync re-verifies a key. ActivateAsync registers the key
 * for this machine's name and saves it only when the result is Valid. Both record the last result
 * and its check time, which StatusText and DetailsText format for display.
 */
using System.Net.Http;
using System.Security.Cryptography;
using System.Security;

namespace LedMatrixArtNetStudio.WinForms;

internal sealed class LicenceSession
{
    /// <summary>
    /// Redirects are not followed. Requests time out after 10 seconds, and response bodies over
    /// 16 KB fail instead of being buffered.
    /// </summary>
    private static readonly HttpClient Http = new(new HttpClientHandler
    {
        AllowAutoRedirect = false
    })
    {
        Timeout = TimeSpan.FromSeconds(10),
        MaxResponseContentBufferSize = 16 * 1024
    };
    internal static LicenceSession Current { get; } = new(new(Http), new());

    private readonly LedMatrixArtNetStudio.Core.LicenceClient client;
    private readonly RegistryLicenceStore store;

    internal LicenceSession(LedMatrixArtNetStudio.Core.LicenceClient client, RegistryLicenceStore store)
    {
        this.client = client;
        this.store = store;
    }

    internal string? LoadKey() => store.Load();

    internal LedMatrixArtNetStudio.Core.LicenceCheckResult? LastResult { get; private set; }
    internal DateTimeOffset? CheckedAt { get; private set; }

    internal async Task<LedMatrixArtNetStudio.Core.LicenceCheckResult> CheckAsync(string key, CancellationToken cancellationToken)
    {
        var result = await client.CheckAsync(key, "LedMatrix Art-Net Studio", cancellationToken);
        LastResult = result;
        // Uses the service's check time when it reports one, and the local UTC clock otherwise.
        CheckedAt = result.CheckedAtUtc ?? DateTimeOffset.UtcNow;
        return result;
    }

    internal async Task<LedMatrixArtNetStudio.Core.LicenceCheckResult> ActivateAsync(string key, CancellationToken cancellationToken)
    {
        var result = await client.RegisterAsync(key, "LedMatrix Art-Net Studio", Environment.MachineName, cancellationToken);
        // Only a Valid key is stored. If the save throws, the exception leaves before LastResult
        // and CheckedAt are updated.
        if (result.State == LedMatrixArtNetStudio.Core.LicenceState.Valid) store.Save(key);
        LastResult = result;
        CheckedAt = result.CheckedAtUtc ?? DateTimeOffset.UtcNow;
        return result;
    }

    /// <summary>
    /// Before any check, LastResult is null and the default "not checked yet" text applies.
    /// </summary>
    internal string StatusText => LastResult?.State switch
    {
        LedMatrixArtNetStudio.Core.LicenceState.Valid => "Aktív – érvényes licenc",
        LedMatrixArtNetStudio.Core.LicenceState.Invalid => LastResult.Code == "expired" ? "Lejárt licenc"
            : LastResult.Code == "registered_to_other_computer" ? "Másik gépre regisztrált licenc" : "Érvénytelen / letiltott licenc",
        LedMatrixArtNetStudio.Core.LicenceState.Unavailable => "Az ellenőrző szolgáltatás nem érhető el",
        LedMatrixArtNetStudio.Core.LicenceState.ProtocolError => "Az ellenőrzés sikertelen",
        _ => "Még nincs ellenőrizve"
    };

    internal string DetailsText
    {
        get
        {
            var result = LastResult;
            string type = result?.LicenceType switch { "regular" => "Normál", "demo" => "Demó", _ => "Nem közölt" };
            // Shows the expiry date when one is given. A regular licence without one is shown as
            // indefinite; any other case is shown as not reported.
            string expires = result?.ExpiresAtUtc is not null ? FormatDate(result.ExpiresAtUtc) : result?.LicenceType == "regular" ? "Határozatlan idejű" : "Nem közölt";
            return $"Licenc: {StatusText}\nTípus: {type}\nRegisztrált gép: {result?.ComputerName ?? "Még nincs regisztrálva"}\n" +
                   $"Regisztráció ideje: {FormatDate(result?.RegisteredAtUtc)}\nLejárat: {expires}\n" +
                   $"Utolsó online ellenőrzés: {FormatDate(CheckedAt)}\nIdőpontok: budapesti idő (Europe/Budapest)";
        }
    }

    private static string FormatDate(DateTimeOffset? value)
    {
        // Converts the time using the Central Europe offset in force at that instant, so summer
        // time is applied per date; the zone is named by its Windows id on Windows and by its IANA
        // id elsewhere. A null value is shown as a dash.
        return value?.ToOffset(TimeZoneInfo.FindSystemTimeZoneById(OperatingSystem.IsWindows() ? "Central Europe Standard Time" : "Europe/Budapest").GetUtcOffset(value.Value)).ToString("yyyy.MM.dd. HH:mm:ss") ?? "—";
    }

    /// <summary>
    /// These exception types count as failures to store the key, and the activation form shows its
    /// storage message for them.
    /// </summary>
    internal static bool IsStorageError(Exception ex) => ex is CryptographicException or SecurityException
        or UnauthorizedAccessException or IOException or System.Text.DecoderFallbackException;
}
