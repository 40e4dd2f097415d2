/*
 * Exposes anonymous endpoints for password login, login by a redeemable pre-auth token, and
 * registration. It also exposes authenticated endpoints for logout and for reading the caller's
 * own profile. Both login paths look up the user and role through the repositories and end in
 * GenerateJwtToken. That token carries the user id claim that GetCurrentUser later parses back.
 * Password login keeps lockout state (failed attempt count and lockout end) on the user record and
 * writes it back on every failure and success, then starts a WhatsApp notice in the background
 * without awaiting it.
 */
using API.Extensions;
using API.Contracts;
using API.WhatsApp;
using DataLayer.Interfaces;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.IdentityModel.Tokens;
using System;
using System.Collections.Generic;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;
using System.Security.Claims;
using System.Text;
using System.Threading.Tasks;

namespace API.Controllers
{
    [ApiController]
    [Route("api/[controller]")]
    public class AuthController : ControllerBase
    {
        /// <summary>
        /// Read only inside GenerateJwtToken, for the Jwt section's Key, Issuer and Audience
        /// settings.
        /// </summary>
        private readonly IConfiguration _config;
        private readonly IUserRepository _userRepository;
        private readonly IRoleRepository _roleRepository;
        private readonly IWhatsAppSender _whatsAppSender;
        /// <summary>
        /// Options value taken once when the controller is built; only the login notification
        /// template id is read from it.
        /// </summary>
        private readonly TwilioOptions _twilioOptions;
        /// <summary>
        /// Used only by TokenLogin, to turn a link token into a pre-auth record naming a user and a
        /// target path.
        /// </summary>
        private readonly IPreAuthTokenRepository _preAuthTokenRepository;
        private readonly ILogger<AuthController> _logger;

        public AuthController(
            IConfiguration config,
            IUserRepository userRepository,
            IRoleRepository roleRepository,
            IWhatsAppSender whatsAppSender,
            IOptions<TwilioOptions> twilioOptions,
            IPreAuthTokenRepository preAuthTokenRepository,
            ILogger<AuthController> logger)
        {
            _config = config;
            _userRepository = userRepository;
            _roleRepository = roleRepository;
            _whatsAppSender = whatsAppSender;
            // IOptions is unwrapped here, so every later read uses this one options instance for
            // the controller's lifetime.
            _twilioOptions = twilioOptions.Value;
            _preAuthTokenRepository = preAuthTokenRepository;
            _logger = logger;
        }

        [AllowAnonymous]
        [HttpPost("login")]
        public async Task<IActionResult> Login([FromBody] LoginRequest request)
        {
            // Read before the try block so the catch handler can still log it; a missing remote
            // address becomes "Unknown".
            string remoteIp = HttpContext.Connection.RemoteIpAddress?.ToString() ?? "Unknown";
            
            try
            {
                // Disposed when the try block is left by any return; request may still be null at
                // this point, so both values fall back to the text "null".
                using var operation = _logger.LogTimedOperation("Login", new Dictionary<string, object>
                {
                    { "Username", request?.Username ?? "null" },
                    { "RemoteIP", remoteIp }
                });

                // Validate request
                if (request == null || string.IsNullOrEmpty(request.Username) || string.IsNullOrEmpty(request.Password))
                {
                    // Reached when the body is missing or either field is null or empty; a value
                    // made only of spaces is not caught here and goes on to the lookup.
                    _logger.LogValidationError("Login", "Username and password are required");
                    return BadRequest(new { message = "Username and password are required" });
                }

                _logger.LogInformation("Login attempt for username: {Username} from IP: {RemoteIP}", 
                    request.Username, remoteIp);

                // Retrieve user
                var users = await _userRepository.GetByUserNameAsync(request.Username);

                // The lookup returns a collection; only its first match is used, and an empty
                // result gives null.
                var user = users.FirstOrDefault();
                if (user == null || !user.IsActive)
                {
                    // Unknown and inactive users get the same response text, while the log records
                    // which of the two it was.
                    _logger.LogAuthenticationFailed(request.Username, 
                        user == null ? "User not found" : "Account inactive");
                    return Unauthorized(new { message = "Invalid credentials or account is inactive" });
                }

                _logger.LogDebug("User found: UserId={UserId}, IsActive={IsActive}", 
                    user.Id, user.IsActive);

                // Check if account is locked
                if (user.LockoutEnd.HasValue && user.LockoutEnd.Value > DateTime.UtcNow)
                {
                    // This check runs before the password check, so while LockoutEnd is in the
                    // future even the right password is refused and the failure counter is not
                    // raised.
                    _logger.LogWarning(
                        "Login attempt for locked account. Username: {Username}, LockoutEnd: {LockoutEnd}, IP: {RemoteIP}", 
                        request.Username, user.LockoutEnd, remoteIp);
                    return Unauthorized(new { message = "Account is locked. Please try again later." });
                }

                // Password validation against the stored BCrypt hash; a user registered over
                // WhatsApp holds a random value instead, which no password matches.
                bool passwordValid = user.PasswordHash.StartsWith("$2") && BCrypt.Net.BCrypt.Verify(request.Password, user.PasswordHash);

                // A stored value that does not start with "$2" short-circuits before BCrypt.Verify
                // is called and is treated as a wrong password.
                if (!passwordValid)
                {
                    _logger.LogAuthenticationFailed(request.Username, "Invalid password");

                    // Update failed login attempts, counted anew once a lockout has run out
                    if (user.LockoutEnd.HasValue)
                    {
                        // A LockoutEnd that still has a value here must lie in the past, since a
                        // future one returned earlier. The expired lockout is dropped and counting
                        // restarts, e.g. after a lockout runs out, the next wrong password takes
                        // the counter from 5 to 0 and then to 1.
                        user.FailedLoginAttempts = 0;
                        user.LockoutEnd = null;
                    }
                    user.FailedLoginAttempts++;
                    if (user.FailedLoginAttempts >= 5)
                    {
                        // The fifth failure in a row sets a 15-minute lockout in UTC: counters 1
                        // to 4 only log a warning, and 5 locks the account.
                        user.LockoutEnd = DateTime.UtcNow.AddMinutes(15);
                        _logger.LogWarning(
                            "Account locked due to failed login attempts. Username: {Username}, LockoutEnd: {LockoutEnd}, IP: {RemoteIP}", 
                            request.Username, user.LockoutEnd, remoteIp);
                    }
                    else
                    {
                        _logger.LogWarning(
                            "Failed login attempt {Attempt}/5 for username: {Username}, IP: {RemoteIP}", 
                            user.FailedLoginAttempts, request.Username, remoteIp);
                    }
                    
                    // Saved before responding so the new count and lockout are seen by the next
                    // request.
                    await _userRepository.UpdateAsync(user);
                    
                    return Unauthorized(new { message = "Invalid credentials" });
                }

                // Retrieve role
                var role = await _roleRepository.GetByIdAsync(user.RoleId);
                if (role == null)
                {
                    // Reached only after a correct password; returning here skips the success
                    // update below, so the failure counter and lockout stay as they were.
                    _logger.LogError(
                        "Role not found for user. UserId: {UserId}, RoleId: {RoleId}", 
                        user.Id, user.RoleId);
                    return Unauthorized(new { message = "User role not found" });
                }

                _logger.LogDebug("User role retrieved: {RoleName}", role.Name);

                // ═══════════════════════════════════════════════════════════════════════════
                // Login success purposes:
                // 1. Record current login event for audit tracking
                // 2. Reset failed login attempts counter (on successful auth)
                // 3. Clear temporary lockouts from failed attempts
                // ═══════════════════════════════════════════════════════════════════════════
                
                user.LastLoginAt = DateTime.UtcNow;
                // Stored in the same form read at the top of the method, which may be "Unknown".
                user.LastLoginIP = remoteIp;
                user.FailedLoginAttempts = 0; // Reset on successful login
                user.LockoutEnd = null; // Clear lockout from failed attempts (if any)
                // Saved before the token is built. If GenerateJwtToken throws, the login is
                // already recorded while the caller gets the 500 from the catch below.
                await _userRepository.UpdateAsync(user);

                // Send WhatsApp login notification to the user — fire-and-forget, does not block login
                if (!string.IsNullOrWhiteSpace(user.PhoneNumber))
                {
                    // Values are copied into locals first, so the background task works on fixed
                    // strings instead of reading the user, role and options after the request has
                    // moved on.
                    var capturedPhone = user.PhoneNumber;
                    var capturedUser  = user.UserName;
                    var capturedRole  = role.Name;
                    // The timestamp is UTC and formatted with the current culture, so the month
                    // abbreviation follows that culture.
                    var capturedTime  = DateTime.UtcNow.ToString("dd MMM yyyy HH:mm");
                    var capturedSid   = _twilioOptions.LoginNotificationContentSid;
                    // The task is discarded and never awaited, so its outcome never reaches the
                    // response; a failure inside it is only logged by its own catch.
                    _ = Task.Run(async () =>
                    {
                        try
                        {
                            // When no template id is configured, nothing is sent and only a
                            // warning is written.
                            if (!string.IsNullOrWhiteSpace(capturedSid))
                            {
                                // Keys "1" to "3" fill the template's numbered variables: user
                                // name (or "User" when null), role name, and the time above.
                                await _whatsAppSender.SendTemplateAsync(capturedPhone, capturedSid,
                                    new Dictionary<string, string?>
                                    {
                                        ["1"] = capturedUser ?? "User",
                                        ["2"] = capturedRole,
                                        ["3"] = capturedTime
                                    });
                            }
                            else
                            {
                                _logger.LogWarning(
                                    "Twilio:LoginNotificationContentSid is not configured. " +
                                    "Skipping WhatsApp login notification for {Username}.", capturedUser);
                            }
                        }
                        catch (Exception ex)
                        {
                            _logger.LogWarning(ex, "WhatsApp login notification failed for user {Username}", capturedUser);
                        }
                    });
                }

                // Generate JWT
                var token = GenerateJwtToken(user.UserName, role.Name, user.Id);

                // Both log calls run only after the token was built without error.
                _logger.LogAuthenticationSuccess(request.Username, "JWT");
                _logger.LogInformation(
                    "User logged in successfully. UserId: {UserId}, Username: {Username}, Role: {Role}, IP: {RemoteIP}", 
                    user.Id, user.UserName, role.Name, remoteIp);

                // The email verification and two-factor flags are returned to the client; neither
                // is checked anywhere in this login method.
                return Ok(new {
                    token      = token,
                    role       = role.Name,
                    userId     = user.Id,
                    clientId   = user.ClientInformationId,
                    userName   = user.UserName,
                    email          = user.Email,
                    isEmailVerified = user.IsEmailVerified,
                    twoFactorEnabled = user.TwoFactorEnabled
                });
            }
            catch (Exception ex)
            {
                // Any exception from the repositories or from token building lands here; request
                // may be null, hence the fallback for the username.
                _logger.LogError(ex, 
                    "Unexpected error during login for username: {Username}, IP: {RemoteIP}", 
                    request?.Username ?? "null", remoteIp);
                return StatusCode(500, new { message = "An error occurred during login" });
            }
        }

        [AllowAnonymous]
        [HttpPost("register")]
        public async Task<IActionResult> Register([FromBody] RegisterRequest request)
        {
            // Read outside the try block for the same reason as in Login: the catch handler logs
            // it.
            string remoteIp = HttpContext.Connection.RemoteIpAddress?.ToString() ?? "Unknown";
            
            try
            {
                using var operation = _logger.LogTimedOperation("Register", new Dictionary<string, object>
                {
                    { "Username", request?.Username ?? "null" },
                    { "Email", request?.Email ?? "null" },
                    { "RemoteIP", remoteIp }
                });

                // Validate request
                if (request == null || string.IsNullOrEmpty(request.Username) || 
                    string.IsNullOrEmpty(request.Email) || string.IsNullOrEmpty(request.Password))
                {
                    // Each of username, email and password must be non-null and non-empty.
                    _logger.LogValidationError("Register", 
                        "Username, email, and password are required");
                    return BadRequest(new { message = "Username, email, and password are required" });
                }

                _logger.LogInformation(
                    "Registration attempt for username: {Username}, email: {Email}, IP: {RemoteIP}", 
                    request.Username, request.Email, remoteIp);

                // Check if username already exists
                var existingUsers = await _userRepository.GetByUserNameAsync(request.Username);
                // Username is checked before email, so a request that clashes on both reports only
                // the username.
                if (existingUsers.Any())
                {
                    _logger.LogWarning(
                        "Registration failed - username already exists: {Username}, IP: {RemoteIP}", 
                        request.Username, remoteIp);
                    return BadRequest(new { message = "Username already exists" });
                }

                // Check if email already exists
                var existingEmails = await _userRepository.GetByEmailAsync(request.Email);
                if (existingEmails.Any())
                {
                    _logger.LogWarning(
                        "Registration failed - email already exists: {Email}, IP: {RemoteIP}", 
                        request.Email, remoteIp);
                    return BadRequest(new { message = "Email already exists" });
                }

                // Get default "Student" role
                var roles = await _roleRepository.GetAllAsync();
                // Matched by exact, case-sensitive name among all roles; every account created
                // here gets this role.
                var studentRole = roles.FirstOrDefault(r => r.Name == "Student");
                if (studentRole == null)
                {
                    _logger.LogError("Student role not found in system during registration");
                    // A missing role is answered as a client error (400), although it concerns the
                    // system's own data.
                    return BadRequest(new { message = "Student role not found in system" });
                }

                _logger.LogDebug("Student role found: RoleId={RoleId}", studentRole.Id);

                // BCrypt with work factor 12, meaning 2^12 rounds; the resulting string begins
                // with "$2", which the password check in Login relies on.
                string passwordHash = BCrypt.Net.BCrypt.HashPassword(request.Password, 12);
                
                // Create new user
                var newUser = new Models.User
                {
                    Id = Guid.NewGuid(),
                    UserName = request.Username,
                    Email = request.Email,
                    PasswordHash = passwordHash,
                    RoleId = studentRole.Id,
                    IsActive = true,
                    IsEmailVerified = false, // Requires email verification
                    TwoFactorEnabled = false, // Optional for registration
                    FailedLoginAttempts = 0,
                    CreatedAt = DateTime.UtcNow,
                    UpdatedAt = DateTime.UtcNow
                };

                // Save user to database
                var createdUser = await _userRepository.AddAsync(newUser);

                // A null result from AddAsync is treated as a failed insert and answered with 500.
                if (createdUser == null)
                {
                    _logger.LogError(
                        "Failed to create user during registration. Username: {Username}, Email: {Email}", 
                        request.Username, request.Email);
                    return StatusCode(500, new { message = "Failed to create user" });
                }

                _logger.LogInformation(
                    "User registered successfully. UserId: {UserId}, Username: {Username}, Email: {Email}, IP: {RemoteIP}", 
                    createdUser.Id, createdUser.UserName, createdUser.Email, remoteIp);

                // No token is issued here; the caller has to log in separately afterwards.
                return Ok(new {
                    message = "User registered successfully",
                    userId = createdUser.Id,
                    username = createdUser.UserName,
                    email = createdUser.Email
                });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, 
                    "Unexpected error during registration for username: {Username}, email: {Email}, IP: {RemoteIP}", 
                    request?.Username ?? "null", request?.Email ?? "null", remoteIp);
                return StatusCode(500, new { message = "An error occurred during registration" });
            }
        }

        [Authorize]
        [HttpPost("logout")]
        public IActionResult Logout()
        {
            try
            {
                // Only logs and answers; this method changes no stored state and does nothing with
                // the caller's token.
                var username = User.Identity?.Name ?? "Unknown";
                var remoteIp = HttpContext.Connection.RemoteIpAddress?.ToString() ?? "Unknown";
                
                _logger.LogInformation(
                    "User logged out. Username: {Username}, IP: {RemoteIP}", 
                    username, remoteIp);
                
                return Ok(new { message = "Logged out successfully" });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error during logout");
                return StatusCode(500, new { message = "An error occurred during logout" });
            }
        }

        [Authorize]
        [HttpGet("me")]
        public async Task<IActionResult> GetCurrentUser()
        {
            try
            {
                // Get the current user ID from the JWT token claims
                var userIdClaim = User.FindFirst(ClaimTypes.NameIdentifier)?.Value;
                // The NameIdentifier claim holds the user id that GenerateJwtToken writes as a
                // Guid string; a missing or non-Guid value ends with 401.
                if (string.IsNullOrEmpty(userIdClaim) || !Guid.TryParse(userIdClaim, out var userId))
                {
                    _logger.LogWarning("Invalid user token - unable to parse user ID claim");
                    return Unauthorized(new { message = "Invalid user token" });
                }

                _logger.LogDebug("Retrieving current user information for UserId: {UserId}", userId);

                // Retrieve user from the repository
                var user = await _userRepository.GetByIdAsync(userId);
                if (user == null)
                {
                    _logger.LogWarning("User not found for authenticated token. UserId: {UserId}", userId);
                    // A valid token whose user no longer exists gets 404 rather than 401.
                    return NotFound(new { message = "User not found" });
                }

                // Retrieve role information
                var role = await _roleRepository.GetByIdAsync(user.RoleId);

                _logger.LogInformation(
                    "Current user information retrieved. UserId: {UserId}, Username: {Username}, Role: {Role}", 
                    user.Id, user.UserName, role?.Name);

                // Unlike Login, a missing role is not treated as an error here: role is simply
                // returned as null.
                return Ok(new
                {
                    id = user.Id,
                    username = user.UserName,
                    email = user.Email,
                    role = role?.Name,
                    roleId = user.RoleId,
                    isActive = user.IsActive,
                    isEmailVerified = user.IsEmailVerified,
                    lastLoginAt = user.LastLoginAt
                });

            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error retrieving current user information");
                return StatusCode(500, new { message = "An error occurred while retrieving user information" });
            }
        }

        [AllowAnonymous]
        [HttpPost("token-login")]
        public async Task<IActionResult> TokenLogin([FromBody] TokenLoginRequest request)
        {
            try
            {
                // Covers a null body as well as an empty or whitespace-only token.
                if (string.IsNullOrWhiteSpace(request?.Token))
                {
                    return BadRequest(new { message = "Token is required" });
                }

                // A null result means the repository did not accept the token; the one message
                // covers invalid, expired and already-used links alike.
                var preAuth = await _preAuthTokenRepository.RedeemAsync(request.Token);
                if (preAuth == null)
                {
                    return Unauthorized(new { message = "Invalid, expired, or already-used link" });
                }

                // Uses the user attached to the pre-auth record when it is present, otherwise
                // loads the user by UserId.
                var user = preAuth.User ?? await _userRepository.GetByIdAsync(preAuth.UserId);
                if (user == null || !user.IsActive)
                {
                    return Unauthorized(new { message = "User not found or inactive" });
                }

                // Unlike Login, this path does not check lockout, does not update login time or
                // counters, and sends no notification.
                var role = await _roleRepository.GetByIdAsync(user.RoleId);
                if (role == null)
                {
                    return Unauthorized(new { message = "User role not found" });
                }

                var jwtToken = GenerateJwtToken(user.UserName, role.Name, user.Id);

                _logger.LogInformation("Token-login successful. UserId: {UserId}, Target: {Target}",
                    user.Id, preAuth.TargetPath);

                // targetPath hands the pre-auth record's destination back to the client along with
                // the token.
                return Ok(new
                {
                    token      = jwtToken,
                    role       = role.Name,
                    userId     = user.Id,
                    clientId   = user.ClientInformationId,
                    userName   = user.UserName,
                    email      = user.Email,
                    targetPath = preAuth.TargetPath
                });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error during token-login");
                return StatusCode(500, new { message = "An error occurred during token login" });
            }
        }

        /// <summary>
        /// Builds a signed JWT from the three values; Login and TokenLogin are its callers.
        /// </summary>
        private string GenerateJwtToken(string username, string role, Guid userId)
        {
            try
            {
                _logger.LogDebug(
                    "Generating JWT token for user: {Username}, Role: {Role}, UserId: {UserId}", 
                    username, role, userId);

                var jwtSection = _config.GetSection("Jwt");
                // The key is the Jwt:Key setting as UTF-8 bytes, used with HMAC-SHA256. If the
                // setting is absent, GetBytes throws on null, and the catch below logs and
                // rethrows it.
                var key = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(jwtSection["Key"]!));
                var creds = new SigningCredentials(key, SecurityAlgorithms.HmacSha256);

                // The user id is written twice (NameIdentifier and "UserId") and the name twice
                // (sub and "Username"); GetCurrentUser reads NameIdentifier. Jti gets a fresh Guid
                // for each token.
                var claims = new[]
                {
                    new Claim(JwtRegisteredClaimNames.Sub, username),
                    new Claim(JwtRegisteredClaimNames.Jti, Guid.NewGuid().ToString()),
                    new Claim(ClaimTypes.Role, role),
                    new Claim(ClaimTypes.NameIdentifier, userId.ToString()),
                    new Claim("UserId", userId.ToString()),
                    new Claim("Username", username)
                };

                // Issuer and audience come from configuration, and expiry is set to 8 hours after
                // creation in UTC.
                var token = new JwtSecurityToken(
                    issuer: jwtSection["Issuer"],
                    audience: jwtSection["Audience"],
                    claims: claims,
                    expires: DateTime.UtcNow.AddHours(8),
                    signingCredentials: creds
                );

                var tokenString = new JwtSecurityTokenHandler().WriteToken(token);
                _logger.LogDebug(
                    "JWT token generated successfully for user: {Username}, Expires: {ExpiresAt}", 
                    username, token.ValidTo);

                return tokenString;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, 
                    "Error generating JWT token for user: {Username}, Role: {Role}, UserId: {UserId}", 
                    username, role, userId);
                // Rethrown after logging, so the calling endpoint's own catch turns it into a 500
                // response.
                throw;
            }
        }
    }
}
