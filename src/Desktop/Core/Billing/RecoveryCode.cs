/*
 * Creates and checks recovery codes. A code is four hyphen-joined groups of four characters, drawn
 * from a 32-symbol alphabet that leaves out I, O, 0 and 1.
 */
using System.Security.Cryptography;
using System.Text.RegularExpressions;
namespace BrasaRia.Desktop.Core.Billing;
public static class RecoveryCode
{
    private const string Alphabet="ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
    public static string Create()
    {
        var bytes=new byte[16];using(var random=RandomNumberGenerator.Create())random.GetBytes(bytes);
        // Bytes 0–3 form the first group, 4–7 the second, and so on. Because 256 is a multiple of
        // 32, b%32 maps the bytes evenly onto the alphabet.
        return string.Join("-",Enumerable.Range(0,4).Select(group=>new string(bytes.Skip(group*4).Take(4).Select(b=>Alphabet[b%Alphabet.Length]).ToArray())));
    }
    public static bool IsValid(string? code)=>code!=null&&Regex.IsMatch(code,@"^[A-HJ-NP-Z2-9]{4}(-[A-HJ-NP-Z2-9]{4}){3}\z");
}
