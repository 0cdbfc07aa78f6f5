/*
 * Declares dialogs that return a chosen path for a folder, a file to save or a file to open; the
 * file dialogs take an extension and a filter name.
 */
namespace Zenletia.XMapStudio.Infrastructure.Services
{
    public interface IFileSystemDialogService
    {
        string ChooseFolder(string path = null);
        string SaveFile(string extension, string filterName);
        string OpenFile(string extension, string filterName, string path = null);
    }
}
