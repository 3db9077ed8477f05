/*
 * Sends one chat message through the assistant and executes the plan that comes back. Before any
 * network call it checks the AI privacy setting, sign-in, a per-connection consent, and then
 * records the message in history. The message goes to the built-in client or, for a personal
 * connection, to one of two external clients using a stored secret. A 60-second token, which the
 * chat's cancel button also triggers, and the shared `_assistantGeneration` counter let stale
 * results be dropped. `ResolveAssistantGroupAsync` maps a plan's group name to exactly one
 * calendar group id.
 */
using System.Net.Mail;
using VelriLia.Models;
using VelriLia.Services;
using VelriLia.Views;

namespace VelriLia;

public partial class MainPage
{
	/// <summary>
	/// `_assistantPreparing` is set before any await, so a second send arriving while the consent
	/// dialog or history load is pending returns at once. `finally` resets it even when the core
	/// throws.
	/// </summary>
	async Task SendAssistantAsync(string message)
	{
		if (_assistantPreparing) return;
		_assistantPreparing = true;
		try { await SendAssistantCoreAsync(message); } finally { _assistantPreparing = false; }
	}

	async Task SendAssistantCoreAsync(string message)
	{
		if (!PrivacyPreferences.AI)
		{
			await this.AlertAsync(L.Get("S0605"), L.Get("PrivacyAiBlocked"), L.Get("S1226"));
			return;
		}
		// Returns silently while a request is running, while history is loading, or when the
		// message is longer than 2000 characters.
		if (_assistantCancellation is not null || _assistantHistoryLoading || message.Length > 2000) return;
		var owner = CloudAccountService.Current.Email;
		if (!CloudAccountService.Current.IsSignedIn)
		{
			AssistantChat.LoginPrompt();
			return;
		}
		var connection = AssistantConnections.Selected(owner);
		var sber = connection.Provider == "sber";
		var personal = connection.Provider != "builtin";
		// Consent is stored per connection id and account email, so changing either asks again.
		// For example, connection "a" with owner "x@y" gives the key
		// "assistant.consent.connection.a.x@y".
		var consentKey = "assistant.consent.connection." + connection.Id + "." + owner;
		var consentService = personal
			? L.F("S1529", [sber ? L.Get("S1361") : L.Get("S1715")])
			: L.Get("S1528");
		if (!ProfileStorage.Get(consentKey, false))
		{
			if (!await this.AlertAsync(L.Get("S0135"), consentService + L.Get("S0009"), L.Get("S1310"), L.Get("S0994"))) return;
			ProfileStorage.Set(consentKey, true);
		}
		// Re-checked after the awaited dialog: the user may have closed the assistant or switched
		// account while it was shown.
		if (!_isAssistantOpen || !CloudAccountService.Current.IsSignedIn || owner != CloudAccountService.Current.Email) return;
		if (_assistantOwner.Length > 0 && _assistantOwner != owner) AssistantChat.Clear();
		var historyEntry = new AssistantHistoryEntry { Owner = owner, Message = message };
		try
		{
			// A failure here shows a message and abandons the request before a cancellation source
			// is registered, so nothing needs undoing.
			await LoadAssistantHistoryAsync();
			await _assistantHistory.AddAsync(historyEntry);
		}
		catch { AssistantChat.Message(L.Get("S0813"), false); return; }
		if (!_isAssistantOpen || !CloudAccountService.Current.IsSignedIn || owner != CloudAccountService.Current.Email) return;
		_assistantOwner = owner;
		// `LeaveAssistant` and the account-change handler also increment `_assistantGeneration`,
		// so a mismatch later means this request has been superseded.
		var generation = ++_assistantGeneration;
		using var cancel = new CancellationTokenSource(TimeSpan.FromSeconds(60));
		_assistantCancellation = cancel;
		AssistantChat.SetInput("");
		var card = AssistantChat.BeginRequest(message);
		AssistantChat.Busy(true); card.SetBusy(true);
		AttachAssistantHistory(card, historyEntry, owner);
		try
		{
			AssistantPlan plan;
			if (personal)
			{
				var key = await AssistantConnections.SecretAsync(owner, connection);
				if (string.IsNullOrWhiteSpace(key)) throw new InvalidOperationException(L.Get("S0973"));
				cancel.Token.ThrowIfCancellationRequested();
				plan = sber
					? await new GigaChatClient().PlanAsync(message, key, connection.Scope, cancel.Token)
					: await new YandexAssistantClient().PlanAsync(message, connection, key, cancel.Token);
			}
			else
				plan = await _assistantClient.PlanAsync(message, cancel.Token);
			// Drops the plan if the request was superseded, the assistant was closed, or the
			// account changed during the call.
			if (generation != _assistantGeneration || !_isAssistantOpen || !CloudAccountService.Current.IsSignedIn || owner != CloudAccountService.Current.Email) return;
			CloseMessageDetail(true);
			ClearAssistantResults();
			card.SetPlan(plan);
			await ExecuteAssistantPlanAsync(plan, cancel.Token, owner, generation, card);
		}
		catch (OperationCanceledException) { card.SetStatus(L.Get("S0485")); }
		catch (Exception ex) { if (generation == _assistantGeneration) card.SetStatus(ex is InvalidOperationException ? ex.Message : L.Get("S0733")); }
		finally { if (_assistantCancellation == cancel) _assistantCancellation = null; AssistantChat.Busy(false); card.SetBusy(false); }
	}

	/// <summary>
	/// Returns null when the plan has no "group" value. One case-insensitive name match returns its
	/// id. Zero or several matches throw `InvalidOperationException`, the exception type whose
	/// message `SendAssistantCoreAsync` shows to the user.
	/// </summary>
	async Task<string> ResolveAssistantGroupAsync(AssistantPlan plan)
	{
		var name = plan.Get("group");
		if (name is null) return null;
		var matches = (await _calendarService.GetGroupsAsync()).Where(g => g.Name.Equals(name, StringComparison.OrdinalIgnoreCase)).ToArray();
		if (matches.Length == 1) return matches[0].Id;
		throw new InvalidOperationException(matches.Length == 0 ? L.F("S0340", [name]) : L.Get("S0682"));
	}
}
