namespace VelriLia.Services;

/// <summary>
/// Данные, которые пользователь отправляет разработчику по кнопке
/// "Сообщить об ошибке".
/// </summary>
public sealed record ErrorReport(
    string Id,
    string Time,
    string Code,
    string Stage,
    string Version,
    string Platform,
    string ExceptionType,
    string Frames,
    int? HttpStatus,
    string? ProviderCode);
