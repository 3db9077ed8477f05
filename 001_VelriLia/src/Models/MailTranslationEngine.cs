/*
 * Translation engine choices for mail messages, as a plain enum.
 */
namespace VelriLia.Models;

public enum MailTranslationEngine { Device, Server, Yandex, Bergamot }
