/*
 * Signs JSON-serialized license records with RSA-PSS over SHA-256 and joins payload and signature
 * as two Base64 parts. Decode verifies the signature before it reads any field.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
namespace ZenroNix;
public sealed record LicenseData(string Product,string Id,string Machine,string Customer,long Issued,long Expires);
public static class LicenseProtocol {
 /// <summary>
 /// A non-master license must span exactly one of these: with Issued 1000, Expires must be 2593000
 /// or 31537000.
 /// </summary>
 public const string Creator="Marta Lima - Estúdio Exemplo"; public const long MonthlySeconds=2592000,AnnualSeconds=31536000;
 /// <summary>
 /// Such licenses skip the machine and duration checks in Decode.
 /// </summary>
 public static bool IsMaster(LicenseData d)=>d.Machine=="*"&&d.Expires==0&&d.Customer==Creator;
 public static string Encode(LicenseData data,RSA key){var b=JsonSerializer.SerializeToUtf8Bytes(data);return Convert.ToBase64String(b)+"."+Convert.ToBase64String(key.SignData(b,HashAlgorithmName.SHA256,RSASignaturePadding.Pss));}
 /// <summary>
 /// Tokens over 16384 characters are rejected before trimming, and the machine value must be 64 hex
 /// digits.
 /// </summary>
 public static LicenseData Decode(string token,RSA key){if(token.Length>16384)throw new FormatException("Serial muito longo.");var p=token.Trim().Split('.');if(p.Length!=2)throw new FormatException("Serial inválido.");var b=Convert.FromBase64String(p[0]);if(!key.VerifyData(b,Convert.FromBase64String(p[1]),HashAlgorithmName.SHA256,RSASignaturePadding.Pss))throw new CryptographicException("Assinatura inválida.");var d=JsonSerializer.Deserialize<LicenseData>(b)??throw new FormatException("Licença inválida.");if(d.Product!=Product||!Guid.TryParse(d.Id,out _)||d.Issued<=0||(!IsMaster(d)&&(d.Machine==null||d.Machine.Length!=64||!d.Machine.All(Uri.IsHexDigit)||d.Expires<=d.Issued||((d.Expires-d.Issued)!=MonthlySeconds&&(d.Expires-d.Issued)!=AnnualSeconds))))throw new FormatException("Licença incompatível.");return d;}
 public const string Product="WelraRen";
}
