// Stand-in for Windows' certificate enrolment (the X509Enrollment COM objects TillCert.Create
// uses to make a till's own self-signed certificate), which does not exist under Mono. It makes
// the same kind of certificate - RSA 2048, SHA-256, self-signed, ten years, "CN=<brand> Till
// <name>" - with the openssl tool, as a password-protected .pfx the till is then pointed at
// (web_cert_file / web_cert_pass).
using System;
using System.IO;

public static class TillCertificate
{
    /// <summary>Writes a new .pfx into the folder and returns its path.</summary>
    public static string Make(string folder, string tillName, string password)
    {
        Directory.CreateDirectory(folder);
        string key = Path.Combine(folder, "till.key"), crt = Path.Combine(folder, "till.crt"), pfx = Path.Combine(folder, "till.pfx");
        Run("req -x509 -newkey rsa:2048 -sha256 -nodes -days 3650 -subj \"/CN=" + ZalteRio.BrandPack.Name + " Till " + tillName
            + "\" -keyout \"" + key + "\" -out \"" + crt + "\"");
        Run("pkcs12 -export -inkey \"" + key + "\" -in \"" + crt + "\" -out \"" + pfx + "\" -passout pass:" + password
            // The older PKCS#12 encryption: Mono reads no other.
            + " -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1");
        File.Delete(key);
        return pfx;
    }

    static void Run(string args)
    {
        string output, err;
        if (TestUi.Exec("openssl", args, 60, out output, out err) != 0) throw new InvalidOperationException("openssl " + args.Split(' ')[0] + ": " + err);
    }
}
