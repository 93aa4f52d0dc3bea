/*
 * Tells download progress apart from upload progress for a task.
 */
namespace TorraVan.Client.WinForms.Tasks;

public enum TaskProgressKind
{
    Download,
    Upload
}
