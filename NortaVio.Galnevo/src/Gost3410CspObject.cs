/*
 * Holds a GOST 34.10 key's three parameter-set names and its public and private key bytes as
 * fields. The second constructor and the Parameters setter fill all five fields from a
 * Gost3410Parameters value, and the getter copies them back into a new one.
 */
using System.Security.Cryptography;
using Microsoft.Win32;

namespace NortaVio.Galnevo {
 internal class Gost3410CspObject {
  internal string digestParamSet_;
  internal string encryptionParamSet_;
  internal string publicKeyParamSet_;
  internal byte[] publicKey_;
  internal byte[] privateKey_;

  public Gost3410CspObject( ) {
  }

  public Gost3410CspObject(Gost3410Parameters parameters) {
   publicKeyParamSet_ = parameters.PublicKeyParamSet;
   digestParamSet_ = parameters.DigestParamSet;
   encryptionParamSet_ = parameters.EncryptionParamSet;
   // Key arrays are stored by reference, not cloned, so the caller and this object share them.
   publicKey_ = parameters.PublicKey;
   privateKey_ = parameters.PrivateKey;
  }

  public Gost3410Parameters Parameters {
   get {
    // The local is declared without new, so every field must be assigned before it is returned.
    Gost3410Parameters parameters;

    parameters.PublicKeyParamSet = publicKeyParamSet_;
    parameters.DigestParamSet = digestParamSet_;
    parameters.EncryptionParamSet = encryptionParamSet_;
    parameters.PublicKey = publicKey_;
    parameters.PrivateKey = privateKey_;
    return parameters;
   }
   set {
    publicKeyParamSet_ = value.PublicKeyParamSet;
    digestParamSet_ = value.DigestParamSet;
    encryptionParamSet_ = value.EncryptionParamSet;
    publicKey_ = value.PublicKey;
    privateKey_ = value.PrivateKey;
   }
  }
 }
}
