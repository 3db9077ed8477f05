/*
 * Loads a message's full content for the detail view, preferring the local cache and otherwise
 * downloading it over IMAP, then copies the result onto the summary passed in. The folder's cached
 * UID validity is read before and after the download, so a body fetched while the folder's UIDs
 * changed is neither saved nor shown. The method returns true only on success; a blank password,
 * cancellation, changed UID validity or any error returns false. The two click handlers set the
 * calendar's group filter or mode and then redraw it.
 */
namespace VelriLia;

public partial class MainPage : Microsoft.Maui.Controls.ContentPage
{
	private async global::System.Threading.Tasks.Task<bool> LoadMessageBodyAsync(global::VelriLia.Models.MailMessageSummary message, int requestVersion, global::System.Threading.CancellationToken cancellationToken)
	{
		global::VelriLia.Services.MailProviderSettings provider = global::VelriLia.Services.MailProviders.GetByProviderName(message.ProviderName) with
		{
			AccountEmail = message.AccountEmail
		};
		// A blank stored password ends the load with false before any cache or network access.
		string password = await _credentialService.GetPasswordAsync(provider, null);
		if (string.IsNullOrWhiteSpace(password))
		{
			return false;
		}

		try
		{
			global::VelriLia.Models.MailMessageSummary cached = await _mailCacheService.GetMessageAsync(message.AccountEmail, message.FolderId, message.RemoteUid);

			// Messages from a search carry the UID validity seen at search time, and zero skips
			// this check. A mismatch, or no sync state at all, throws, and the outer catch logs
			// and reports it.
			bool isStale = message.SearchUidValidity != 0;
			if (isStale)
			{
				global::VelriLia.Models.MailSyncState searchState = await _mailCacheService.GetSyncStateAsync(message.AccountEmail, message.FolderId);
				isStale = searchState?.UidValidity != message.SearchUidValidity;
			}
			if (isStale)
			{
				throw new global::System.InvalidOperationException(global::VelriLia.Services.L.Get("S1052"));
			}

			// Domain authentication is checked once per cached message. Failures are only logged,
			// without an alert, and the body load continues.
			if (cached != null && !cached.IsDomainAuthenticationChecked)
			{
				try
				{
					global::VelriLia.Models.MailSyncState authState = await _mailCacheService.GetSyncStateAsync(message.AccountEmail, message.FolderId);
					cached.AuthenticatedDomain = await _imapMailService.LoadAuthenticatedDomainAsync(provider, message.FolderId, message.AccountEmail, password, message.RemoteUid, authState?.UidValidity ?? 0u, cancellationToken);
					cached.IsDomainAuthenticationChecked = true;
					await _mailCacheService.SaveAuthenticationAsync(cached, authState?.UidValidity ?? 0u);
				}
				catch (global::System.OperationCanceledException) when (cancellationToken.IsCancellationRequested)
				{
					return false;
				}
				catch (global::System.Exception ex)
				{
					await global::VelriLia.Services.ErrorLogService.LogAsync(ex, "mail.authentication", null, false);
				}
			}

			// A null cache entry also takes this path, and the download runs on the thread pool.
			if (cached?.BodyIsLoaded != true)
			{
				global::VelriLia.Models.MailSyncState state = await _mailCacheService.GetSyncStateAsync(message.AccountEmail, message.FolderId);
				cached = await global::System.Threading.Tasks.Task.Run(() => DownloadMessageBodyAsync(provider, password, message, state, cancellationToken), cancellationToken);
				cancellationToken.ThrowIfCancellationRequested();

				global::VelriLia.Models.MailSyncState currentState = await _mailCacheService.GetSyncStateAsync(message.AccountEmail, message.FolderId);
				// If the folder's UID validity changed during the download, the UID may now name a
				// different message, so the body is discarded without saving.
				if (currentState?.UidValidity != state?.UidValidity)
				{
					return false;
				}

				await _mailCacheService.SaveBodyAsync(cached, state?.UidValidity ?? 0u);
				// Starts the background cache check at most once per minute and does not await it.
				if (global::System.DateTime.UtcNow - _lastBodyCacheCheckUtc > global::System.TimeSpan.FromMinutes(1.0))
				{
					_lastBodyCacheCheckUtc = global::System.DateTime.UtcNow;
					_ = global::System.Threading.Tasks.Task.Run(() => CheckBodyCacheAsync());
				}
			}

			message.Preview = cached.Preview;
			message.Body = cached.Body;
			message.BodyIsHtml = cached.BodyIsHtml;
			message.HasAttachments = cached.HasAttachments;
			message.Attachments = cached.Attachments;
			message.AuthenticatedDomain = cached.AuthenticatedDomain;
			message.IsDomainAuthenticationChecked = cached.IsDomainAuthenticationChecked;
			message.BodyIsLoaded = true;
			return true;
		}
		catch (global::System.OperationCanceledException) when (cancellationToken.IsCancellationRequested)
		{
			return false;
		}
		catch (global::System.Exception ex)
		{
			global::VelriLia.Services.AppError error = await global::VelriLia.Services.ErrorLogService.LogAsync(ex, "mail.message.load", null, true);
			// The alert appears only if no newer detail request has started since this one.
			if (requestVersion == _detailRequestVersion)
			{
				await global::VelriLia.Views.AppDialogs.AlertAsync(this, global::VelriLia.Services.L.Get("S1104"), error.DisplayText, global::VelriLia.Services.L.Get("S0463"));
			}
			return false;
		}
	}

	private async void OnCalendarGroupFilterClicked(object sender, global::System.EventArgs e)
	{
		// Any sender that is not a button with a string CommandParameter falls back to "all".
		_calendarGroupFilter = sender is global::Microsoft.Maui.Controls.Button { CommandParameter: string text } ? text : "all";
		SetCalendarModeAppearance();
		await RefreshCalendarGroupViewAsync();
	}

	private async void OnCalendarModeClicked(object sender, global::System.EventArgs e)
	{
		// This is true only for a button whose CommandParameter is "groups", and any other sender
		// clears groups mode.
		_calendarGroupsMode = sender is Microsoft.Maui.Controls.Button { CommandParameter: "groups" };
		_groupRenderVersion++;
		_calendarDayRenderVersion++;
		SetCalendarModeAppearance();
		await LoadSelectedCalendarDayAsync();
	}
}
