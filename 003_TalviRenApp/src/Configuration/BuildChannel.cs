/*
 * The release channel a build belongs to, shown in the About window.
 */
namespace TalviRen.App.Configuration;

public enum BuildChannel
{
    Production = 0
}
