namespace VelriLia.Services;

public sealed class BergamotMailTranslator
{
}
