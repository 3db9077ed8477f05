namespace VelriLia.Services;

/// <summary>Turns stored account credentials into the provider settings the mail views use.</summary>
public static class DemoAccounts
{
    /// <summary>The provider's settings for one address, stored trimmed and lower-cased like
    /// every account address; a blank address is not an account (a blank password is listed, its sync skipped).</summary>
    public static MailProviderSettings Hydrate(MailProviderSettings provider, string email, string password)
    {
        if (string.IsNullOrWhiteSpace(email)) throw new InvalidOperationException(L.Get("S0804"));
        return provider with { AccountEmail = email.Trim().ToLowerInvariant() };
    }
}
