/*
 * Checks a Windows executable against three expected SHA-256 fingerprints and prints a fixed JSON
 * success line or a failure marker. Main hashes the whole file and walks the PE headers with
 * ReadAt to find the security directory and pull out the embedded signature blob. It then decodes
 * that blob as CMS and checks the signer's signature and certificate. Last, it parses the signed
 * content with the small DER reader Read to extract the 32-byte content digest. Every failed check
 * throws, and the single catch turns any exception into exit code 1, so stdout only ever gets the
 * full success line.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;

internal static class VerifyAuthenticode {
  /// <summary>
  /// Both overloads yield 64 lowercase hex characters, the same format Main demands of its
  /// arguments, so results compare directly as strings.
  /// </summary>
  private static string Hash(byte[] b) {
    using (SHA256 h = SHA256.Create()) { return BitConverter.ToString(h.ComputeHash(b)).Replace("-", "").ToLowerInvariant(); }
  }
  private static string Hash(Stream stream) {
    using (SHA256 h = SHA256.Create()) { return BitConverter.ToString(h.ComputeHash(stream)).Replace("-", "").ToLowerInvariant(); }
  }
  /// <summary>
  /// Reads exactly length bytes at offset, looping because Read may return fewer than asked. The
  /// bounds test is written as offset &gt; Length - length so that a large offset plus length
  /// cannot overflow.
  /// </summary>
  private static byte[] ReadAt(FileStream stream, long offset, int length) {
    if (offset < 0 || length < 0 || offset > stream.Length - length) { throw new InvalidDataException(); }
    byte[] result = new byte[length]; stream.Position = offset; int done = 0;
    while (done < length) { int n = stream.Read(result, done, length - done); if (n == 0) { throw new InvalidDataException(); } done += n; }
    return result;
  }
  /// <summary>
  /// Start is where content begins after the tag and length bytes; End is one past the content,
  /// which is where the next sibling element starts.
  /// </summary>
  private struct Der { internal int Tag, Start, Length, End; }
  /// <summary>
  /// Parses one single-byte tag and its length at p. For a long-form length such as 0x82 0x01 0x2C,
  /// n = 2 and length = 300. The check before each shift keeps length below 2^31, and the final
  /// test keeps the content inside b.
  /// </summary>
  private static Der Read(byte[] b, int p) {
    if (p < 0 || p > b.Length - 2) { throw new InvalidDataException(); }
    int tag = b[p++]; int length = b[p++];
    if (length >= 0x80) {
      int n = length & 0x7F; length = 0;
      if (n < 1 || n > 4 || p > b.Length - n) { throw new InvalidDataException(); }
      for (int i = 0; i < n; i++) { if (length > 0x7FFFFF) { throw new InvalidDataException(); } length = checked(length * 256 + b[p++]); }
    }
    if (length < 0 || p > b.Length - length) { throw new InvalidDataException(); }
    return new Der { Tag = tag, Start = p, Length = length, End = p + length };
  }
  private static int Main(string[] args) {
    try {
      // Arguments in order: absolute file path, certificate fingerprint, whole-file digest,
      // content digest.
      if (args.Length != 4 || !Path.IsPathRooted(args[0])) { throw new InvalidDataException(); }
      // Full fingerprints, file digest, and content digest must be well-formed.
      for (int i = 1; i < 4; i++) { if (!Regex.IsMatch(args[i], "\\A[a-f0-9]{64}\\z")) { throw new InvalidDataException(); } }
      FileInfo file = new FileInfo(args[0]);
      if (!file.Exists || file.Length < 256 || file.Length > 500L * 1024 * 1024 || (file.Attributes & FileAttributes.ReparsePoint) != 0) { throw new InvalidDataException(); }
      byte[] signature;
      using (FileStream stream = new FileStream(file.FullName, FileMode.Open, FileAccess.Read, FileShare.Read)) {
        // The length recheck, the hash and the header reads below all use this one handle, opened
        // with sharing limited to readers.
        if (stream.Length != file.Length || Hash(stream) != args[2]) { throw new InvalidDataException(); }
        int peOffset = BitConverter.ToInt32(ReadAt(stream, 0x3C, 4), 0);
        // The PE offset must leave at least 0x100 bytes after it, so the fixed-offset header reads
        // below stay in range.
        if (peOffset < 0x40 || peOffset > stream.Length - 0x100) { throw new InvalidDataException(); }
        // The optional header starts 24 bytes after the PE signature (4-byte signature plus
        // 20-byte file header). Its magic picks where the data directories start: 112 for PE32+,
        // 96 for PE32.
        int optional = peOffset + 24; ushort magic = BitConverter.ToUInt16(ReadAt(stream, optional, 2), 0);
        int directoriesOffset = magic == 0x20B ? 112 : magic == 0x10B ? 96 : 0;
        if (directoriesOffset == 0) { throw new InvalidDataException(); }
        // Directory entries are 8 bytes each, so +32 is the fifth entry, the security directory,
        // whose first field is a file offset.
        int securityOffset = BitConverter.ToInt32(ReadAt(stream, optional + directoriesOffset + 32, 4), 0);
        if (securityOffset < 0x100 || securityOffset > stream.Length - 8) { throw new InvalidDataException(); }
        int winCertificateSize = BitConverter.ToInt32(ReadAt(stream, securityOffset, 4), 0);
        if (winCertificateSize < 16 || winCertificateSize > 8 * 1024 * 1024 || securityOffset > stream.Length - winCertificateSize) { throw new InvalidDataException(); }
        // Skipping the 8-byte WIN_CERTIFICATE header (length, revision, type) leaves only the
        // signature blob.
        signature = ReadAt(stream, securityOffset + 8, winCertificateSize - 8);
      }
      SignedCms cms = new SignedCms(); cms.Decode(signature);
      if (cms.SignerInfos.Count != 1 || cms.ContentInfo.ContentType.Value != "1.3.6.1.4.1.311.2.1.4" || cms.SignerInfos[0].DigestAlgorithm.Value != "2.16.840.1.101.3.4.2.1") { throw new InvalidDataException(); }
      // Passing true checks the signature alone, not chain trust, which is why the output reports
      // publisher trust as not asserted.
      cms.CheckSignature(true);
      X509Certificate2 certificate = cms.SignerInfos[0].Certificate;
      if (certificate == null || Hash(certificate.RawData) != args[1] || DateTime.UtcNow < certificate.NotBefore.ToUniversalTime() || DateTime.UtcNow >= certificate.NotAfter.ToUniversalTime()) { throw new InvalidDataException(); }
      bool hasCodeSigning = false;
      foreach (X509Extension extension in certificate.Extensions) {
        X509EnhancedKeyUsageExtension usage = extension as X509EnhancedKeyUsageExtension;
        // A certificate with no enhanced key usage extension never sets the flag and is rejected.
        if (usage != null) { foreach (Oid oid in usage.EnhancedKeyUsages) { if (oid.Value == "1.3.6.1.5.5.7.3.3") { hasCodeSigning = true; } } }
      }
      if (!hasCodeSigning) { throw new InvalidDataException(); }
      byte[] spc = cms.ContentInfo.Content; Der root = Read(spc, 0);
      if (root.Tag != 0x30 || root.End != spc.Length) { throw new InvalidDataException(); }
      // The root must hold exactly two children: the first is skipped through data.End, and the
      // second must be a SEQUENCE ending where the root ends.
      Der data = Read(spc, root.Start); Der messageDigest = Read(spc, data.End);
      if (messageDigest.Tag != 0x30 || messageDigest.End != root.End) { throw new InvalidDataException(); }
      // The first child of messageDigest must be a SEQUENCE starting with an OID equal to the
      // byte array below. The element after it must be a 32-byte OCTET STRING closing
      // messageDigest exactly.
      Der digestAlgorithm = Read(spc, messageDigest.Start); Der algorithm = Read(spc, digestAlgorithm.Start); Der digest = Read(spc, digestAlgorithm.End);
      byte[] sha256 = new byte[] { 0x60, 0x86, 0x48, 0x01, 0x65, 0x03, 0x04, 0x02, 0x01 };
      if (digestAlgorithm.Tag != 0x30 || algorithm.Tag != 0x06 || algorithm.Length != sha256.Length || digest.Tag != 0x04 || digest.Length != 32 || digest.End != messageDigest.End) { throw new InvalidDataException(); }
      for (int i = 0; i < sha256.Length; i++) { if (spc[algorithm.Start + i] != sha256[i]) { throw new InvalidDataException(); } }
      byte[] contentDigest = new byte[32]; Array.Copy(spc, digest.Start, contentDigest, 0, 32);
      if (BitConverter.ToString(contentDigest).Replace("-", "").ToLowerInvariant() != args[3]) { throw new InvalidDataException(); }
      // Success output echoes the certificate fingerprint that was matched.
      Console.WriteLine("{\"cryptographicSignatureValid\":true,\"certificateSHA256\":\"" + args[1] + "\",\"windowsPublisherTrust\":\"NOT_ASSERTED\"}");
      return 0;
    } catch { Console.Error.WriteLine("AUTHENTICODE_VERIFICATION_FAILED"); return 1; }
  }
}
