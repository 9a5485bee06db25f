/*
 * Relates the receiver's tax regime code to the CFDI use codes. Validos returns a readable list
 * for display, and Ok checks a single use code. Ok restricts only regimes 616, 605, 628 and 629;
 * every other or unknown regime accepts any use, and empty input passes.
 */
using System;

namespace FenlaLor
{
    // USO CFDI por regimen del RECEPTOR
    internal static class FactUso
    {
        public static string Validos(string regimen)
        {
            switch (regimen)
            {
                case "605": return "D01-D10, P01, S01";
                case "616": return "S01";
                case "628": return "G01, G02, G03, I01-I08";
                case "629": return "629 no es aceptado por Facturama para receptores; use 612/616 u otro";
                case "615": case "625": case "606": case "626": case "608": case "601":
                case "611": case "621": case "603": case "623": case "607": case "610":
                case "620": case "612": case "622": case "614": case "624":
                    return "G01, G02, G03, I01-I08, D01-D10, P01, S01";
            }
            // Unknown regimes produce an empty list.
            return "";
        }
        public static bool Ok(string regimen, string uso)
        {
            // An empty regime or empty use is treated as valid.
            if (regimen == "" || uso == "") return true;
            switch (regimen)
            {
                case "616": return uso == "S01";
                // Checks only the prefix, so any code starting with "D" passes for 605.
                case "605": return uso.StartsWith("D") || uso == "P01" || uso == "S01";
                case "628": return uso.StartsWith("G") || uso.StartsWith("I");
                // 629 rejects every use, matching the message in Validos.
                case "629": return false;
                default:    return true;
            }
        }
    }
}
