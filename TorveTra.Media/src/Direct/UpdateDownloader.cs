using System.Net.Http;
using System.Security.Cryptography;

namespace TorveTra.Direct;

/// <summary>
/// Downloads an update's installer and keeps it only when it is the file the manifest describes:
/// its length, its SHA-256 and the maker's signature of that hash must all match.
/// </summary>
public sealed class UpdateDownloader(HttpClient http)
{
    /// <summary>
    /// The maker's public key (X.509 SubjectPublicKeyInfo, RSA) that installer signatures are checked
    /// against. The maker's key is not part of this tree and none is made here, so no signature
    /// verifies: every installer is refused, and the caller offers the download link instead.
    /// </summary>
    private static readonly byte[] s_makerKey = [];

    /// <summary>Downloads into <paramref name="folder"/> and gives the file's path.</summary>
    /// <exception cref="InvalidDataException">The file is not the one described; it is deleted.</exception>
    public async Task<string> DownloadAsync(UpdateInstaller installer, string folder, IProgress<double> progress, CancellationToken cancel)
    {
        Directory.CreateDirectory(folder);
        string name = Path.GetFileName(Uri.UnescapeDataString(installer.File.AbsolutePath));
        string path = Path.Combine(folder, name.Length > 0 ? name : "Setup.exe");
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        long length = 0;
        try
        {
            using (HttpResponseMessage response = await http.GetAsync(installer.File, HttpCompletionOption.ResponseHeadersRead, cancel))
            {
                response.EnsureSuccessStatusCode();
                await using Stream source = await response.Content.ReadAsStreamAsync(cancel);
                await using FileStream target = File.Create(path);
                byte[] buffer = new byte[81920];
                // Reading stops once the file is longer than described.
                for (int read; length <= installer.Length && (read = await source.ReadAsync(buffer, cancel)) > 0;)
                {
                    hash.AppendData(buffer, 0, read);
                    await target.WriteAsync(buffer.AsMemory(0, read), cancel);
                    length += read;
                    progress.Report(Math.Min(1, (double)length / installer.Length));
                }
            }
            byte[] sha256 = hash.GetHashAndReset();
            if (length != installer.Length) throw new InvalidDataException("The download's length does not match the update's.");
            if (!Convert.ToHexString(sha256).Equals(installer.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("The download's SHA-256 does not match the update's.");
            if (!Signed(sha256, installer.Signature)) throw new InvalidDataException("The download's signature is not the maker's.");
            return path;
        }
        catch
        {
            File.Delete(path);
            throw;
        }
    }

    /// <summary>Whether the maker signed this hash (RSA, PKCS #1 v1.5, SHA-256).</summary>
    private static bool Signed(byte[] sha256, byte[] signature)
    {
        try
        {
            using RSA key = RSA.Create();
            key.ImportSubjectPublicKeyInfo(s_makerKey, out _);
            return key.VerifyHash(sha256, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        }
        catch (CryptographicException) { return false; }
    }
}
