namespace API.WhatsApp;

/// <summary>
/// Request DTO for sending a WhatsApp message through the API.
/// To must be in E.164 format including the whatsapp: prefix.
/// </summary>
public sealed record SendWhatsAppRequest(string To, string Body);
