/*
 * Builds the plain-text welcome note: a fixed title line, an opening, first steps, one line per
 * available tool, a short flow and a closing tip. BuildContent takes the tool list from the
 * caller, for instance from GetDefaultPlugins. It reads only each entry's Name and Purpose and
 * shortens the purpose with Shorten. Nothing is kept between calls.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using BeldeVel.Models;

namespace BeldeVel.Services
{
    /// <summary>
    /// Texto de bienvenida RÜM con el resumen de herramientas disponibles.
    /// </summary>
    public static class RumOnboardingContentBuilder
    {
        /// <summary>
        /// Public, so other code can recognise or reuse the title that BuildContent puts on the
        /// first line.
        /// </summary>
        public const string ContentTitleLine = "RÜM · Plano de bienvenida";

        public static string BuildContent(IEnumerable<RumPluginInfo> plugins)
        {
            // A null list is treated as empty, which prints the generic ribbon hint instead of
            // tool lines.
            var plist = plugins?.ToList() ?? new List<RumPluginInfo>();
            var sb = new StringBuilder();

            sb.AppendLine(ContentTitleLine);
            sb.AppendLine();

            // ── Apertura ──────────────────────────────────────────────────
            sb.AppendLine("Aquí empieza la buena parte: tu modelo ya habla el mismo idioma que la plataforma RÜM.");
            sb.AppendLine("Menos fricción, más claridad — coordinación, datos y exportación en un solo flujo.");
            sb.AppendLine();

            // ── Primeros pasos ────────────────────────────────────────────
            sb.AppendLine("En 30 segundos");
            sb.AppendLine("· Ejecuta Inicio con RÜM → parámetros listos, este plano y RUM_Level encendidos.");
            sb.AppendLine("· Modela con calma; los parámetros RÜM se van llenando con el proyecto.");
            sb.AppendLine("· Cuando toque, Exportar a RÜM y listo.");
            sb.AppendLine();

            // ── Plugins ───────────────────────────────────────────────────
            sb.AppendLine("Herramientas que suman");
            // Tools print in the order they are given, each as its name, a dash and its purpose.
            if (plist.Any())
            {
                foreach (var p in plist)
                {
                    // The purpose is capped at 72 characters; a null or blank purpose leaves the
                    // line ending at the dash.
                    string line = p.Name + " — " + Shorten(p.Purpose, 72);
                    sb.AppendLine("· " + line);
                }
            }
            else
            {
                sb.AppendLine("· Explora la cinta RÜM: export, familias, planos, tablas…");
            }
            sb.AppendLine();

            // ── Flujo RÜM ─────────────────────────────────────────────────
            sb.AppendLine("Flujo rápido");
            sb.AppendLine("1) Inicio con RÜM  →  2) Modela + parámetros  →  3) Coordinación  →  4) Exportar");
            sb.AppendLine();

            sb.AppendLine("Tip: sube RUM_Level cuando cambie la etapa — trazabilidad sin drama.");
            sb.AppendLine();
            sb.AppendLine("¿Dudas? soporte@portal.example");

            // Trim removes the final line break added by AppendLine, along with any trailing
            // spaces.
            return sb.ToString().Trim();
        }

        private static string Shorten(string text, int max)
        {
            // Null or whitespace input gives an empty string.
            if (string.IsNullOrWhiteSpace(text)) return "";
            text = text.Trim();
            if (text.Length <= max) return text;
            // Keeps max − 1 characters plus an ellipsis, so the result is exactly max long; e.g.
            // an 80-character purpose with max 72 becomes 71 characters plus "…".
            return text.Substring(0, max - 1) + "…";
        }

        /// <summary>
        /// Returns six fixed entries in a new list on each call, so callers never share one
        /// instance. WhenToUse, Inputs and Outputs are filled in, but BuildContent does not print
        /// them.
        /// </summary>
        public static IReadOnlyList<RumPluginInfo> GetDefaultPlugins()
        {
            return new List<RumPluginInfo>
            {
                new RumPluginInfo
                {
                    Name = "Start with RÜM",
                    Purpose = "Parámetros, plano 00.000 y RUM_Level en un clic.",
                    WhenToUse = "Al arrancar o actualizar el kit RÜM.",
                    Inputs = "Modelo activo.",
                    Outputs = "Base lista para exportar y coordinar."
                },
                new RumPluginInfo
                {
                    Name = "Importar parámetros del plugin",
                    Purpose = "Trae el catálogo de parámetros desde RÜM.",
                    WhenToUse = "Cuando el admin publique cambios.",
                    Inputs = "Modelo activo.",
                    Outputs = "Asociaciones al día."
                },
                new RumPluginInfo
                {
                    Name = "Exportar a RÜM",
                    Purpose = "Geometría + metadatos en JSON para el ecosistema.",
                    WhenToUse = "Entregas y sincronización con la plataforma.",
                    Inputs = "Modelo con parámetros RÜM.",
                    Outputs = "RUM_DATA en documentos."
                },
                new RumPluginInfo
                {
                    Name = "Herramientas de familias",
                    Purpose = "Parámetros de familia e instancia sin perder la cabeza.",
                    WhenToUse = "Cuando afinas contenido cargado.",
                    Inputs = "Familias del modelo.",
                    Outputs = "Datos consistentes."
                },
                new RumPluginInfo
                {
                    Name = "Gestor de planos",
                    Purpose = "Planos ordenados, menos copiar y pegar.",
                    WhenToUse = "Al armar el set de entrega.",
                    Inputs = "Convenciones del proyecto.",
                    Outputs = "Planos listos."
                },
                new RumPluginInfo
                {
                    Name = "Gestor de parámetros de proyecto",
                    Purpose = "Inventario y mantenimiento de parámetros de proyecto.",
                    WhenToUse = "Auditoría o limpieza.",
                    Inputs = "Proyecto activo.",
                    Outputs = "CSV y control."
                }
            };
        }
    }
}
