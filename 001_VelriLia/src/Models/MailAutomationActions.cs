/*
 * String codes for mail automation actions, equal to the matching MailOperationTypes values.
 */
using VelriLia.Services;

namespace VelriLia.Models;

public static class MailAutomationActions
{
    public const string Spam = "spam";
    public const string Delete = "delete";
}
