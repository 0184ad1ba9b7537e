/*
 * Defines the priority levels a mail message can be sent with.
 */
namespace Lorvivio.Sanquhar.Models;

/// <summary>
/// Email priority levels.
/// </summary>
public enum MailPriority
{
    Low,
    Normal,
    High
}
