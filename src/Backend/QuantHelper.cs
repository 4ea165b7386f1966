/*
 * Guesses a model's quantization label from its file name by matching substrings against a fixed
 * list.
 */
using System.IO;
using System.Linq;

namespace ValneRo.Backend;

public static class QuantHelper
{
    private static readonly string[] Known =
    {
        "f32", "f16", "q8_0", "q6_k", "q5_k", "q5_0", "q4_k", "q4_0",
    };

    // QuantFromName 从模型文件名推断量化类型。
    public static string? QuantFromName(string? path)
    {
        if (string.IsNullOrEmpty(path))
        {
            return null;
        }
        string name = Path.GetFileName(path).ToLowerInvariant();
        // Only the lowercased file name is searched, and the first hit in Known's order wins, e.g.
        // "Model-Q8_0.gguf" gives "q8_0"; no hit returns null.
        return Known.FirstOrDefault(name.Contains);
    }
}
