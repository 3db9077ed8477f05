/*
 * Holds one cloud document account's login details and optional remote connection; ToString shows
 * only the provider.
 */
namespace VelriLia.Models;

using VelriLia.Services;

public sealed record DocumentCloudAccount(string Id, string Provider, string Label, string Login, string Secret,
	DocumentRemoteConnection? Connection = null)
{
	public override string ToString() => "DocumentCloudAccount(" + Provider + ")";
}
