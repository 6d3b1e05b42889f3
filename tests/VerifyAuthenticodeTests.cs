/*
 * Builds a minimal signed PE32 in a temporary folder and runs VerifyAuthenticode on it. The tool
 * gets four arguments: the file path, the lowercase hex SHA-256 of the signer certificate, the
 * lowercase hex SHA-256 of the whole file, and the signed content digest. A matching run must
 * print one JSON line naming the certificate hash. A changed value, a relative path or a
 * certificate without the code-signing usage must each give exit 1 and the same failure marker.
 */
using System;
using System.Formats.Asn1;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using Xunit;

public class VerifyAuthenticodeTests
{
    /// <summary>
    /// Lowercase hex is the form the tool receives, and it is the form the success JSON must echo
    /// for the certificate hash.
    /// </summary>
    private static string Hex(byte[] bytes) => Convert.ToHexString(bytes).ToLowerInvariant();

    /// <summary>
    /// Writes a small PE32 whose security directory holds a CMS SignedData over an
    /// SpcIndirectDataContent, and returns the tool's four arguments for it.
    /// </summary>
    private static string[] Signed(bool codeSigning)
    {
        // The digest is random and unrelated to the file's bytes, so a pass depends on it matching
        // the fourth argument, not any hash of the file.
        byte[] contentDigest = RandomNumberGenerator.GetBytes(32);
        var writer = new AsnWriter(AsnEncodingRules.DER);
        // This sequence is the SpcIndirectDataContent: a type-only attribute holding the PE image
        // data OID, then a DigestInfo naming SHA-256 with NULL parameters and holding the digest.
        using (writer.PushSequence())
        {
            using (writer.PushSequence()) { writer.WriteObjectIdentifier("1.3.6.1.4.1.311.2.1.15"); }
            using (writer.PushSequence())
            {
                using (writer.PushSequence()) { writer.WriteObjectIdentifier("2.16.840.1.101.3.4.2.1"); writer.WriteNull(); }
                writer.WriteOctetString(contentDigest);
            }
        }
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest("CN=Test Signer", key, HashAlgorithmName.SHA256);
        // This adds the code-signing extended key usage; the "usage" case leaves it off, and the
        // tool must then refuse the file.
        if (codeSigning) request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.3") }, false));
        using X509Certificate2 certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
        var cms = new SignedCms(new ContentInfo(new Oid("1.3.6.1.4.1.311.2.1.4"), writer.Encode()));
        // EndCertOnly embeds just the self-signed signer certificate, so the SignedData carries no
        // chain.
        cms.ComputeSignature(new CmsSigner(certificate) { IncludeOption = X509IncludeOption.EndCertOnly });
        byte[] signature = cms.Encode();

        // MZ header pointing at the PE signature at 0x80; PE32 optional header at 0x98, whose
        // fifth data directory (security) points at the WIN_CERTIFICATE at 0x200.
        byte[] file = new byte[0x208 + signature.Length];
        // e_lfanew at 0x3C holds 0x80, which is where the PE signature sits.
        file[0] = (byte)'M'; file[1] = (byte)'Z'; BitConverter.TryWriteBytes(file.AsSpan(0x3C), 0x80);
        // 0x80 plus the four signature bytes plus the 20-byte COFF header gives 0x98, where the
        // optional header starts with the PE32 magic 0x10B.
        file[0x80] = (byte)'P'; file[0x81] = (byte)'E'; BitConverter.TryWriteBytes(file.AsSpan(0x98), (ushort)0x10B);
        // PE32 data directories begin 96 bytes into the optional header and take 8 bytes each. The
        // security entry, index 4, therefore sits at +128 with its size at +132, and its offset
        // 0x200 is a raw file offset.
        BitConverter.TryWriteBytes(file.AsSpan(0x98 + 96 + 32), 0x200); BitConverter.TryWriteBytes(file.AsSpan(0x98 + 96 + 36), 8 + signature.Length);
        // WIN_CERTIFICATE: dwLength covers its 8-byte header plus the signature, and one 32-bit
        // little-endian write stores revision 0x0200 followed by type 2 for PKCS signed data.
        BitConverter.TryWriteBytes(file.AsSpan(0x200), 8 + signature.Length); BitConverter.TryWriteBytes(file.AsSpan(0x204), 0x00020200);
        signature.CopyTo(file, 0x208);
        string path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "signed.exe");
        File.WriteAllBytes(path, file);
        // The file hash covers every byte, signature included, because it is taken after the file
        // is fully assembled.
        return new[] { path, Hex(SHA256.HashData(certificate.RawData)), Hex(SHA256.HashData(file)), Hex(contentDigest) };
    }

    [Fact]
    public void VerifiesASignedFile()
    {
        string[] args = Signed(true);
        var (code, output, _) = Tool.Finish(Tool.Start("VerifyAuthenticode", args));
        Assert.Equal(0, code);
        // Success output must match exactly, trailing newline included, with publisher trust
        // reported as NOT_ASSERTED.
        Assert.Equal("{\"cryptographicSignatureValid\":true,\"certificateSHA256\":\"" + args[1] + "\",\"windowsPublisherTrust\":\"NOT_ASSERTED\"}\n", output);
    }

    [Theory]
    [InlineData("certificate")]
    [InlineData("file")]
    [InlineData("content")]
    [InlineData("relative")]
    [InlineData("usage")]
    public void RefusesAFailedCheck(string fault)
    {
        string[] args = Signed(fault != "usage");
        // This is the SHA-256 of one zero byte: a well-formed hash that matches none of the real
        // values.
        string other = Hex(SHA256.HashData(new byte[1]));
        if (fault == "certificate") args[1] = other;
        if (fault == "file") args[2] = other;
        if (fault == "content") args[3] = other;
        // This names the same file by a relative path, which must still be refused.
        if (fault == "relative") args[0] = Path.GetRelativePath(Environment.CurrentDirectory, args[0]);
        var (code, output, error) = Tool.Finish(Tool.Start("VerifyAuthenticode", args));
        // Every case yields the same exit code and marker, with nothing written to standard
        // output.
        Assert.Equal((1, "", "AUTHENTICODE_VERIFICATION_FAILED\n"), (code, output, error));
    }
}
