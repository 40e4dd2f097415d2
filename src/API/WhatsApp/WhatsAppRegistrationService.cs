using System.Collections.Concurrent;
using DataLayer.Interfaces;
using DataLayer.Services;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.DependencyInjection;
using Models;

namespace API.WhatsApp;

/// <summary>
/// Handles conversational registration for users who message via WhatsApp
/// but don't have an account yet (phone number not in the user database).
///
/// On first contact the service collects: Full Name → Email → Occupation → Joining Code.
/// When all fields are collected it resolves the joining code to a ClientInformation record,
/// creates the User (Student role) and UserProfile, then clears the session.
///
/// Sessions are in-memory and expire after SessionTtl of inactivity.
/// </summary>
public sealed class WhatsAppRegistrationService(
	IServiceProvider services,
	ILogger<WhatsAppRegistrationService> logger) : IWhatsAppRegistrationService
{
	// How long an idle registration session is kept before being discarded
	private static readonly TimeSpan SessionTtl = TimeSpan.FromMinutes(30);

	// Keyed by phone number — in-memory, fine for a single server instance
	private readonly ConcurrentDictionary<string, WhatsAppRegistrationSession> _sessions = new();

	// ── IWhatsAppRegistrationService ──────────────────────────────────────────

	public bool IsInRegistration(string phone)
	{
		// A session past SessionTtl is removed here. The next ProcessAsync for this phone then
		// starts over with the welcome.
		if (!_sessions.TryGetValue(phone, out var session))
			return false;

		// Expire stale sessions transparently
		if (DateTime.UtcNow - session.LastActivityAt > SessionTtl)
		{
			_sessions.TryRemove(phone, out _);
			return false;
		}

		return true;
	}

	/// <summary>
	/// The first message from an unknown phone only opens a session and asks for the name. Its text
	/// is never used as the name.
	/// </summary>
	public async Task<string> ProcessAsync(string phone, string body)
	{
		// Purge expired sessions opportunistically
		PurgeExpiredSessions();

		// A null body becomes empty, and every step handler rejects empty input with its prompt.
		var input = body?.Trim() ?? string.Empty;

		// Start a new session
		if (!_sessions.TryGetValue(phone, out var session))
		{
			session = new WhatsAppRegistrationSession { PhoneNumber = phone };
			_sessions[phone] = session;

			return "👋 Welcome! Your number is not registered yet.\n\n"
				 + "Let's create your account in a few quick steps.\n\n"
				 + "Please enter your *Full Name* (First and Last name):";
		}

		// One message of a session at a time, so that a joining code sent twice creates one account
		await session.Gate.WaitAsync();
		try
		{
			// Refreshed even when the input is rejected, so retrying keeps the session alive.
			session.LastActivityAt = DateTime.UtcNow;

			// Step advances only inside a handler on valid input. Invalid input repeats the same
			// prompt.
			return session.Step switch
			{
				RegistrationStep.AwaitingName        => HandleName(session, input),
				RegistrationStep.AwaitingEmail        => HandleEmail(session, input),
				RegistrationStep.AwaitingOccupation   => HandleOccupation(session, input),
				RegistrationStep.AwaitingJoiningCode  => await HandleJoiningCodeAsync(session, input),
				_                                     => "Something went wrong. Please send *hi* to start over."
			};
		}
		finally
		{
			// Released in finally so that an exception in a handler does not leave the gate held.
			session.Gate.Release();
		}
	}

	// ── Step handlers ─────────────────────────────────────────────────────────

	private static string HandleName(WhatsAppRegistrationSession session, string input)
	{
		// Require at least first + last name
		if (input.Length < 3 || !input.Contains(' '))
		{
			// One inner space is enough: "Al B" passes, while "Madonna" fails.
			return "⚠️ Please enter your *Full Name* (First and Last name), e.g.:\n_John Doe_";
		}

		session.FullName = input;
		session.Step = RegistrationStep.AwaitingEmail;

		// The input is trimmed and contains an inner space, so at least two parts exist.
		// RemoveEmptyEntries skips doubled spaces.
		var firstName = input.Split(' ', StringSplitOptions.RemoveEmptyEntries)[0];

		return $"✅ Thank you, *{firstName}*!\n\n"
			 + $"Please enter your *Email address*:";
	}

	private static string HandleEmail(WhatsAppRegistrationSession session, string input)
	{
		if (!IsValidEmail(input))
		{
			return "⚠️ That doesn't look like a valid email address. Please try again, e.g.:\n_john.doe@example.com_";
		}

		// Stored lowercased, and the duplicate check below uses this lowercased value.
		session.Email = input.ToLowerInvariant();
		session.Step = RegistrationStep.AwaitingOccupation;

		return "✅ Got it!\n\nPlease enter your *Occupation* (e.g. Software Developer, Teacher, Student):";
	}

	private static string HandleOccupation(WhatsAppRegistrationSession session, string input)
	{
		if (input.Length < 2)
		{
			return "⚠️ Please enter your *Occupation*, e.g.:\n_Software Developer_";
		}

		session.Occupation = input;
		session.Step = RegistrationStep.AwaitingJoiningCode;

		return "✅ Almost done!\n\nPlease enter your *Joining Code* (provided by your organization):";
	}

	private async Task<string> HandleJoiningCodeAsync(WhatsAppRegistrationSession session, string input)
	{
		if (string.IsNullOrWhiteSpace(input))
		{
			return "⚠️ Please enter your *Joining Code* provided by your organization.";
		}

		// The repositories come from a fresh scope for this call, which is disposed when the
		// method returns.
		using var scope = services.CreateScope();
		var clientRepo      = scope.ServiceProvider.GetRequiredService<ClientInformationRepository>();
		var userRepo        = scope.ServiceProvider.GetRequiredService<IUserRepository>();
		var userProfileRepo = scope.ServiceProvider.GetRequiredService<IUserProfileRepository>();
		var roleRepo        = scope.ServiceProvider.GetRequiredService<IRoleRepository>();

		// ── 1. Validate joining code ───────────────────────────────────────────
		ClientInformation? client;
		try
		{
			// Matched trimmed and upper-cased, so "abc12 " and "ABC12" find the same record.
			client = await clientRepo.GetByCodeAsync(input.Trim().ToUpperInvariant());
		}
		catch (Exception ex)
		{
			logger.LogError(ex, "Error looking up client by joining code {Code}", input);
			return "⚠️ Could not verify the joining code. Please try again.";
		}

		// The session stays at the joining-code step, so the user can send another code.
		if (client is null || !client.IsActive)
		{
			return "❌ Invalid or inactive joining code. Please check with your organization and try again.";
		}

		// ── 2. Resolve Student role ────────────────────────────────────────────
		Role? studentRole;
		try
		{
			var roles = await roleRepo.GetByNameAsync("Student");
			// If several roles share the name, the first one is used.
			studentRole = roles.FirstOrDefault();
		}
		catch (Exception ex)
		{
			logger.LogError(ex, "Error looking up Student role");
			return "⚠️ Registration failed (role lookup error). Please contact your administrator.";
		}

		if (studentRole is null)
		{
			logger.LogError("No 'Student' role found in the system — cannot register via WhatsApp");
			return "⚠️ Registration is unavailable right now. Please contact your administrator.";
		}

		// ── 3. Check for duplicate email ───────────────────────────────────────
		var existingUsersByEmail = await userRepo.GetByEmailAsync(session.Email!);
		// A duplicate email ends the session, so the user restarts from the name step. An
		// exception from GetByEmailAsync is not caught here and leaves ProcessAsync.
		if (existingUsersByEmail.Any())
		{
			_sessions.TryRemove(session.PhoneNumber, out _);
			return "❌ An account with that email address already exists.\n\n"
			     + "Please contact your administrator or send *hi* to try again with a different email.";
		}

		// ── 4. Build unique username from full name ────────────────────────────
		var nameParts = session.FullName!.Split(' ', StringSplitOptions.RemoveEmptyEntries);
		// Middle names are dropped: "Mary Ann Smith" gives "mary.smith".
		var baseUsername = $"{nameParts[0].ToLowerInvariant()}.{(nameParts.Length > 1 ? nameParts[^1].ToLowerInvariant() : "user")}";
		var userName = await GenerateUniqueUsernameAsync(userRepo, baseUsername);

		// ── 5. Create User ─────────────────────────────────────────────────────
		var userId = Guid.NewGuid();
		var newUser = new User
		{
			Id                  = userId,
			ClientInformationId = client.Id,
			UserName            = userName,
			Email               = session.Email!,
			// PasswordHash is NOT NULL — use a random GUID (no password login via WhatsApp)
			PasswordHash        = Guid.NewGuid().ToString("N"),
			RoleId              = studentRole.Id,
			PhoneNumber         = session.PhoneNumber,
			IsEmailVerified     = false,
			IsActive            = true,
			CreatedAt           = DateTime.UtcNow,
			UpdatedAt           = DateTime.UtcNow
		};

		User? createdUser;
		try
		{
			createdUser = await userRepo.AddAsync(newUser);
		}
		catch (Exception ex)
		{
			logger.LogError(ex, "Error creating user for phone {Phone}", session.PhoneNumber);
			// After an exception the session is kept at this step, so resending the code retries.
			// A null result instead drops the session.
			return "⚠️ Registration failed. Please try again later or contact your administrator.";
		}

		if (createdUser is null)
		{
			_sessions.TryRemove(session.PhoneNumber, out _);
			return "⚠️ Registration failed. Please try again or contact your administrator.";
		}

		// ── 6. Create UserProfile ──────────────────────────────────────────────
		var firstName = nameParts[0];
		// "Mary Ann Smith" gives FirstName "Mary" and LastName "Ann Smith".
		var lastName  = nameParts.Length > 1 ? string.Join(" ", nameParts[1..]) : string.Empty;

		var profile = new UserProfile
		{
			UserId      = userId,
			FirstName   = firstName,
			LastName    = lastName,
			DisplayName = session.FullName,
			Occupation  = session.Occupation,
			IsActive    = true,
			CreatedAt   = DateTime.UtcNow,
			UpdatedAt   = DateTime.UtcNow
		};

		try
		{
			await userProfileRepo.AddAsync(profile);
		}
		catch (Exception ex)
		{
			// Profile creation failure is non-fatal — account still exists
			logger.LogWarning(ex, "User {UserId} created but profile creation failed", userId);
		}

		// ── 7. Clear session ───────────────────────────────────────────────────
		_sessions.TryRemove(session.PhoneNumber, out _);

		// The session is already removed. Another message from this phone that reaches
		// ProcessAsync starts a new registration.
		logger.LogInformation(
			"New student registered via WhatsApp — UserName: {UserName}, Email: {Email}, Client: {Client}",
			userName, session.Email, client.Name);

		return $"🎉 *Welcome, {firstName}!*\n\n"
			 + $"Your account has been created successfully.\n\n"
			 + $"📋 *Account Details:*\n"
			 + $"• Name: {session.FullName}\n"
			 + $"• Email: {session.Email}\n"
			 + $"• Organization: {client.Name}\n\n"
			 + $"Send *hi* to get started! 🚀";
	}

	// ── Helpers ────────────────────────────────────────────────────────────────

	/// <summary>
	/// Generates a unique username by appending an incrementing number if needed.
	/// e.g. "john.doe", "john.doe1", "john.doe2"
	/// </summary>
	private static async Task<string> GenerateUniqueUsernameAsync(
		IUserRepository userRepo,
		string baseUsername)
	{
		// Sanitise: keep only lowercase alphanumeric, dots, underscores, hyphens
		var sanitized = System.Text.RegularExpressions.Regex.Replace(
			baseUsername, @"[^a-z0-9._-]", string.Empty);

		if (string.IsNullOrEmpty(sanitized))
			sanitized = "student";

		// Characters outside [a-z0-9._-] are removed: "josé.núñez" becomes "jos.nez".
		var existing = await userRepo.GetByUserNameAsync(sanitized);
		if (!existing.Any())
			return sanitized;

		// Tries "john.doe1" through "john.doe99", making up to 100 lookups in all. After that, six
		// hex characters from a new GUID are appended without another lookup.
		for (int i = 1; i <= 99; i++)
		{
			var candidate = $"{sanitized}{i}";
			var taken = await userRepo.GetByUserNameAsync(candidate);
			if (!taken.Any())
				return candidate;
		}

		// Fallback: append random suffix
		return sanitized + Guid.NewGuid().ToString("N")[..6];
	}

	private static bool IsValidEmail(string email)
	{
		if (string.IsNullOrWhiteSpace(email))
			return false;

		try
		{
			var addr = new System.Net.Mail.MailAddress(email);
			return addr.Address == email.Trim();
		}
		catch
		{
			return false;
		}
	}

	/// <summary>
	/// Scans every session on each ProcessAsync. TryRemove tolerates a key that another call has
	/// already removed.
	/// </summary>
	private void PurgeExpiredSessions()
	{
		var expired = _sessions
			.Where(kvp => DateTime.UtcNow - kvp.Value.LastActivityAt > SessionTtl)
			.Select(kvp => kvp.Key)
			.ToList();

		foreach (var key in expired)
			_sessions.TryRemove(key, out _);
	}
}

// ── Session model ─────────────────────────────────────────────────────────────

public sealed class WhatsAppRegistrationSession
{
	public string PhoneNumber { get; init; } = string.Empty;
	public RegistrationStep Step { get; set; }
	/// <summary>
	/// Starts at creation, so a session with no second message expires SessionTtl after the
	/// welcome.
	/// </summary>
	public DateTime LastActivityAt { get; set; } = DateTime.UtcNow;
	/// <summary>
	/// Single permit: ProcessAsync holds it while handling one message of this session.
	/// </summary>
	public SemaphoreSlim Gate { get; } = new(1, 1);

	// Collected fields
	public string? FullName { get; set; }
	/// <summary>
	/// Set by HandleEmail, always lowercased.
	/// </summary>
	public string? Email { get; set; }
	public string? Occupation { get; set; }
}
