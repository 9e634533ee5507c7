/*
 * Turns a barcode value into a row of modules (true where the pattern has a 1 or a bar width,
 * false for a space) for a printer to draw. Encode picks the symbology. All-digit values of 12 or
 * 13 characters go to EAN-13, which computes or checks the check digit with Ean13Checksum and
 * joins per-digit patterns. Everything else goes to Code 128 Set B, which maps characters to
 * symbol values, adds a weighted checksum and expands width patterns into modules. Bad input
 * throws ArgumentException instead of returning an empty array.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace CybeZa.WPF.Services.Printing;

public static class BarcodeEncoder
{
    /// <summary>
    /// The L, G and R tables are indexed by digit value 0–9, and each entry is exactly seven
    /// modules wide.
    /// </summary>
    private static readonly string[] L_PARITY =
    {
        "0001101", "0011001", "0010011", "0111101", "0100011",
        "0110001", "0101111", "0111011", "0110111", "0001011",
    };
    private static readonly string[] G_PARITY =
    {
        "0100111", "0110011", "0011011", "0100001", "0011101",
        "0111001", "0000101", "0010001", "0001001", "0010111",
    };
    private static readonly string[] R_PARITY =
    {
        "1110010", "1100110", "1101100", "1000010", "1011100",
        "1001110", "1010000", "1000100", "1001000", "1110100",
    };
    // İlk haneye göre sol yarıdaki altı hanenin L/G deseni.
    private static readonly string[] FIRST_PARITY =
    {
        "LLLLLL", "LLGLGG", "LLGGLG", "LLGGGL", "LGLLGG",
        "LGGLLG", "LGGGLL", "LGLGLG", "LGLGGL", "LGGLGL",
    };

    // Code 128 — Start B ve Stop sembolleri.
    private const int START_B = 104;
    /// <summary>
    /// STOP indexes the last pattern entry, the only one with seven widths instead of six.
    /// </summary>
    private const int STOP = 106;

    // Code 128 sembolleri: her hane sırayla çubuk/boşluk genişliğidir.
    private static readonly string[] CODE128_PATTERNS =
    {
        "212222", "222122", "222221", "121223", "121322", "131222", "122213", "122312", "132212", "221213",
        "221312", "231212", "112232", "122132", "122231", "113222", "123122", "123221", "223211", "221132",
        "221231", "213212", "223112", "312131", "311222", "321122", "321221", "312212", "322112", "322211",
        "212123", "212321", "232121", "111323", "131123", "131321", "112313", "132113", "132311", "211313",
        "231113", "231311", "112133", "112331", "132131", "113123", "113321", "133121", "313121", "211331",
        "231131", "213113", "213311", "213131", "311123", "311321", "331121", "312113", "312311", "332111",
        "314111", "221411", "431111", "111224", "111422", "121124", "121421", "141122", "141221", "112214",
        "112412", "122114", "122411", "142112", "142211", "241211", "221114", "413111", "241112", "134111",
        "111242", "121142", "121241", "114212", "124112", "124211", "411212", "421112", "421211", "212141",
        "214121", "412121", "111143", "111341", "131141", "114113", "114311", "411113", "411311", "113141",
        "114131", "311141", "411131", "211412", "211214", "211232", "2331112",
    };

    /// <summary>
    /// Works on the 12 data digits only; Ean13 appends the result or compares it with a given 13th
    /// digit.
    /// </summary>
    public static int Ean13Checksum(string digits12)
    {
        if (digits12 == null || digits12.Length != 12 || !digits12.All(char.IsAsciiDigit))
            throw new ArgumentException("EAN-13 checksum: exactly 12 digits are required.", nameof(digits12));

        int sum = 0;
        for (int i = 0; i < 12; i++)
        {
            int d = digits12[i] - '0';
            // Weights alternate starting from index 0: even positions count once, odd positions
            // three times.
            sum += (i % 2 == 0) ? d : d * 3;
        }

        // The outer % 10 maps a sum that is already a multiple of ten to 0 instead of 10. For
        // example, "000000000001" gives sum 3 and check digit 7, while a sum of 30 gives 0.
        return (10 - (sum % 10)) % 10;
    }

    public static bool[] Ean13(string digits)
    {
        if (string.IsNullOrEmpty(digits))
            throw new ArgumentException("EAN-13: empty value.", nameof(digits));
        // Trimming happens after the null/empty test, so a whitespace-only value passes that test
        // and then fails the length check.
        digits = digits.Trim();
        if (digits.Length != 12 && digits.Length != 13)
            throw new ArgumentException($"EAN-13: digit count ({digits.Length}) must be 12 or 13.", nameof(digits));
        if (!digits.All(char.IsAsciiDigit))
            throw new ArgumentException("EAN-13: yalnız rakam yer alabilir.", nameof(digits));

        string code;
        if (digits.Length == 12)
        {
            // A 12-digit input always gets a valid check digit, so only 13-digit input can fail
            // the check below.
            code = digits + Ean13Checksum(digits).ToString();
        }
        else
        {
            string head12 = digits[..12];
            if (Ean13Checksum(head12) != digits[12] - '0')
                throw new ArgumentException("EAN-13: control digit is faulty.", nameof(digits));
            code = digits;
        }

        // The first digit has no bars of its own; it only chooses which of the next six digits use
        // L or G patterns. For example, a leading 0 gives "LLLLLL".
        string first = FIRST_PARITY[code[0] - '0'];
        // The capacity is the full symbol width: guard 3 + six digits × 7 + centre 5 + six digits
        // × 7 + guard 3 = 95 modules.
        StringBuilder sb = new(95);
        sb.Append("101");
        for (int i = 0; i < 6; i++)
        {
            int d = code[1 + i] - '0';
            sb.Append(first[i] == 'L' ? L_PARITY[d] : G_PARITY[d]);
        }
        // The centre guard separates the left half (L/G patterns) from the right half (R
        // patterns).
        sb.Append("01010");
        for (int i = 0; i < 6; i++)
        {
            int d = code[7 + i] - '0';
            sb.Append(R_PARITY[d]);
        }
        sb.Append("101");

        // Each '1' becomes true, so the returned array always has 95 entries.
        return sb.ToString().Select(c => c == '1').ToArray();
    }

    /// <summary>
    /// Code 128 (Set B) barkod — EAN-13'e uymayan, yazdırılabilir ASCII içeren değerler için.
    /// </summary>
    public static bool[] Code128B(string text)
        {
            if (string.IsNullOrEmpty(text))
            throw new ArgumentException("Code128: boş değer.", nameof(text));

        int[] values = new int[text.Length];
        for (int i = 0; i < text.Length; i++)
            {
                // Subtracting 32 makes the value the Code B symbol index, so only characters
                // 32–127 are accepted (values 0–95).
                int v = text[i] - 32; // Code B — boşluk (32) → 0.
            if (v is < 0 or > 95)
            {
                throw new ArgumentException(
                    $"Code128: '{text[i]}' Code B KARAKTER koleğilyu destegi (bu kişiyi): bütün alanlar ASCII.",
                    nameof(text));
            }
            values[i] = v;
        }

        // The checksum starts from the Start B value with weight 1, and each data symbol is
        // weighted by its 1-based position. For "AB": 104 + 33×1 + 34×2 = 205, and 205 % 103 =
        // 102.
        int checksum = START_B;
        for (int i = 0; i < values.Length; i++) checksum += values[i] * (i + 1);
        checksum %= 103;

        List<bool> modules = new();
        // Each pattern digit is a run width. Runs alternate starting with a bar, so a symbol adds
        // as many modules as the sum of its digits.
        void AppendSymbol(int symbol)
        {
            string p = CODE128_PATTERNS[symbol];
            bool bar = true;
            foreach (char c in p)
            {
                for (int k = 0; k < c - '0'; k++) modules.Add(bar);
                bar = !bar;
            }
        }

        // Symbol order is fixed: start, data, checksum, stop.
        AppendSymbol(START_B);
        foreach (int v in values) AppendSymbol(v);
        AppendSymbol(checksum);
        AppendSymbol(STOP);

        return modules.ToArray();
        }

        /// <summary>
    /// 12 veya 13 haneli, yalnız rakamdan oluşan değerler EAN-13, kalanlar Code 128 olarak kodlanır.
    /// </summary>
    public static bool[] Encode(string value)
        {
            if (string.IsNullOrEmpty(value))
            throw new ArgumentException("Boş barcode değeri.", nameof(value));

        string trimmed = value.Trim();
        // A 13-digit value whose check digit does not match throws from Ean13 instead of falling
        // back to Code 128.
        return trimmed.Length is 12 or 13 && trimmed.All(char.IsAsciiDigit)
            ? Ean13(trimmed)
            : Code128B(trimmed);
    }
}
