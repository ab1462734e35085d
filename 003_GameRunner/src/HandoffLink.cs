/*
 * Validates and normalizes a handoff URL: it must be absolute, use HTTPS unless it is HTTP on
 * loopback, and carry no user info; on any failure url is empty and error holds the reason.
 */
using System;

namespace GameRunner;

public static class HandoffLink
{
	public const string EnvUrl = "TALKY_HANDOFF_URL";
	public static bool TryNormalize(string? value, out string url, out string error)
	{
		url = "";
		error = "";
		if (!Uri.TryCreate(value, UriKind.Absolute, out var u)) { error = "handoff URL must be absolute"; return false; }
		if (u.Scheme != Uri.UriSchemeHttps && !(u.Scheme == Uri.UriSchemeHttp && u.IsLoopback))
		{ error = "handoff URL must use HTTPS (HTTP is allowed only on loopback)"; return false; }
		if (u.UserInfo.Length != 0) { error = "handoff URL cannot contain credentials"; return false; }
		url = u.AbsoluteUri;
		// The encoded result is discarded; only whether encoding throws matters.
		try { QrCode.EncodeText(url); }
		catch (ArgumentException x) { error = x.Message; url = ""; return false; }
		return true;
	}
}
