/*
 * Packs a serial number and a keyed HMAC-SHA256 tag into a prefixed 12-character Base32 key, and
 * checks typed keys by deriving the tag again. Create puts the 20-bit serial above the 40-bit tag
 * and writes 5 bits per character. TryParse normalizes the input, decodes the characters back into
 * a 60-bit value and compares its low 40 bits with Mac of the decoded serial. Normalize and Pretty
 * accept any case, separators or look-alike letters.
 */
using System.Security.Cryptography;
using System.Text;

namespace EstimationHelper.Licensing;

/// <summary>
/// 入力キー方式のライセンスキー。「EH01-XXXX-XXXX-XXXX」の形。
/// 中身は 60 ビット: 上位 20 ビットが通し番号（1〜1048575）、下位 40 ビットが
/// 通し番号に対する HMAC-SHA256 の先頭 40 ビット。
/// </summary>
public static class LicenseKey
{
    public const string Prefix = "EH01";
    private const int GroupSize = 4;
    private const int BodyChars = 12; // 60 ビットを 5 ビット単位に分けた文字数
    private const int SerialBits = 20;
    private const int MacBits = 40;
    public const int MaxSerial = (1 << SerialBits) - 1; // 1048575

    // 32 バイトの秘密鍵をここに設定する
    private static readonly byte[] Secret = new byte[32];

    private const string Alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ"; // I・L・O・U を除いた Base32

    /// <summary>通し番号からキー文字列（表示形式）を作る。</summary>
    public static string Create(int serial)
    {
        if (serial is < 1 or > MaxSerial)
            throw new ArgumentOutOfRangeException(nameof(serial), $"通し番号は 1〜{MaxSerial} で指定してください。");

        // The serial fills bits 40–59, so serial 1 becomes 1<<40 ORed with its tag and the whole
        // value fits in 60 bits.
        ulong value = ((ulong)serial << MacBits) | Mac(serial);
        // 4 文字ごとに「-」で区切る
        var sb = new StringBuilder(BodyChars + BodyChars / GroupSize);
        // Writes the most significant group first: shift 11 takes bits 55–59 and shift 0 takes
        // bits 0–4.
        for (int shift = BodyChars - 1; shift >= 0; shift--)
        {
            sb.Append(Alphabet[(int)((value >> (shift * 5)) & 0x1F)]);
            // Dashes follow shifts 8 and 4, which gives three groups of four characters.
            if (shift % GroupSize == 0 && shift > 0) sb.Append('-');
        }
        return $"{Prefix}-{sb}";
    }

    public static bool IsValid(string? key) => TryParse(key, out _);

    public static bool TryParse(string? key, out int serial)
    {
        serial = 0;
        string alnum = Normalize(key);
        // After separators are removed, a key must be 16 characters: 4 for the prefix and 12 for
        // the body.
        if (alnum.Length != Prefix.Length + BodyChars) return false;
        if (!alnum.StartsWith(Prefix, StringComparison.Ordinal)) return false;

        ulong value = 0;
        for (int i = Prefix.Length; i < alnum.Length; i++)
        {
            int digit = Alphabet.IndexOf(alnum[i]);
            if (digit < 0) return false;
            // Twelve 5-bit digits fill exactly 60 bits, so the shift cannot overflow the ulong.
            value = (value << 5) | (uint)digit;
        }

        int s = (int)(value >> MacBits);
        if (s is < 1 or > MaxSerial) return false;
        // Rejects any key whose low 40 bits differ from the tag recomputed for its serial.
        if ((value & ((1UL << MacBits) - 1)) != Mac(s)) return false;

        serial = s;
        return true;
    }

    /// <summary>入力を正規化する（区切り記号の除去と大文字化、混同しやすい文字の補正）。</summary>
    public static string Normalize(string? key)
    {
        if (string.IsNullOrWhiteSpace(key)) return string.Empty;
        var sb = new StringBuilder(key.Length);
        foreach (char ch in key)
        {
            // ハイフン・アンダースコア・空白は区切りとして除去する
            if (ch == '-' || ch == '_') continue;
            if (char.IsWhiteSpace(ch)) continue;
            sb.Append(char.ToUpperInvariant(ch) switch
            {
                'I' or 'L' => '1', // Base32 から除いた文字の誤認識を正規化
                'O' => '0',
                var c => c,
            });
        }
        return sb.ToString();
    }

    /// <summary>正規化した文字列を表示形式（4 文字ごとに「-」を挿入）に整える。</summary>
    public static string Pretty(string key)
    {
        string alnum = Normalize(key);
        // Input of the wrong length comes back normalized but without dashes.
        if (alnum.Length != Prefix.Length + BodyChars) return alnum;
        var sb = new StringBuilder(Prefix);
        for (int i = Prefix.Length; i < alnum.Length; i++)
        {
            if ((i - Prefix.Length) % GroupSize == 0) sb.Append('-');
            sb.Append(alnum[i]);
        }
        return sb.ToString();
    }

    private static ulong Mac(int serial)
    {
        byte[] hash = new HMACSHA256(Secret).ComputeHash(Encoding.ASCII.GetBytes($"{Prefix}:{serial}"));
        ulong mac = 0;
        // Reads the first five hash bytes, high byte first, into a 40-bit value.
        for (int i = 0; i < 5; i++) mac = (mac << 8) | hash[i]; // 先頭 40 ビット
        return mac;
    }
}
