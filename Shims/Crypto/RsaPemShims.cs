/*
 * RSA.ImportFromPem for net48, where it is missing; the PEM text is read by BouncyCastle.
 */
using System.Security.Cryptography;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Security;

/// <summary>
/// Adds an ImportFromPem member to RSA through an extension block. BouncyCastle's PemReader reads
/// the first PEM object, and a key pair (through its private part), a private CRT key or a public
/// key is turned into RSAParameters and imported. Any other object throws CryptographicException.
/// </summary>
static class RsaPemShims
{
    extension(RSA rsa)
    {
        public void ImportFromPem(string pem)
        {
            var key = new PemReader(new StringReader(pem)).ReadObject();
            rsa.ImportParameters(key switch
            {
                AsymmetricCipherKeyPair pair => DotNetUtilities.ToRSAParameters((RsaPrivateCrtKeyParameters)pair.Private),
                RsaPrivateCrtKeyParameters secret => DotNetUtilities.ToRSAParameters(secret),
                RsaKeyParameters open => DotNetUtilities.ToRSAParameters(open),
                _ => throw new CryptographicException("No RSA key in the PEM text.")
            });
        }
    }
}
