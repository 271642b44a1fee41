/*
 * Fixed web addresses for the registration page and the changelog provider.
 */
namespace QuaviRa.Launcher;


public class Constants
{
	public const string RegisterUrl = "https://playtest.example/register";
	public const string ChangelogProviderUrl = "https://artifacts.example/quavira/changelog.php";
}
