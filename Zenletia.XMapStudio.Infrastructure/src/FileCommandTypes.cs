/*
 * Declares an enum of four file actions: New, Open, Save and SaveAs.
 */
namespace Zenletia.XMapStudio.Infrastructure
{
    public static class FileCommandTypes
    {
        public enum TypeCommand { New, Open, Save, SaveAs }

    }
}
