namespace Zenletia.Common.VisualStudio.SolutionGeneration {
    public static class ProjectGenerationUtils {
        public static string XmlEscape (string value) {
            // Escapes only ampersands, so "a&amp;b" becomes "a&amp;amp;b"; null throws.
            return value.Replace ("&", "&amp;");
        }
    }
}
