/*
 * Marks items that report through HasContent whether they carry content.
 */
namespace ThunderScreen.Logic.Threading;

public interface IMailboxItem
{
    bool HasContent { get; }
}
