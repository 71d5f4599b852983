using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Velocity.Licensing.Models;
using Velocity.Licensing.Security;
using Velocity.Services.RemoteTasks;

using Velocity.Services;

namespace Velocity.Licensing;

/// <summary>
/// Talks to the licence server and stores what it returns. A response is stored only when it is
/// successful, signed by a known key, verified, and not older than the cached assertion.
/// </summary>
public sealed class LicenseClient
{
    /// <summary>
    /// Error code PostAndStoreAsync returns when the response names a signing key id this build
    /// does not know.
    /// </summary>
    public const string ClientUpdateRequired = "client_update_required";

    /// <summary>
    /// Shared by the one static HttpClient. The five-minute pooled lifetime makes long-running
    /// processes open fresh connections, so they pick up DNS changes to the server address.
    /// </summary>
    private static readonly SocketsHttpHandler Handler = new()
    {
        PooledConnectionLifetime = TimeSpan.FromMinutes(5),
        AutomaticDecompression = System.Net.DecompressionMethods.GZip | System.Net.DecompressionMethods.Deflate,
    };

    private static readonly HttpClient Http = CreateClient();

    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };
    /// <summary>
    /// One permit, so only one token refresh is in flight at a time. SemaphoreSlim is not
    /// reentrant, so nothing holding it may call back into TryRefreshAsync.
    /// </summary>
    private static readonly SemaphoreSlim RefreshGate = new(1, 1);

    // Optional contact fields: blank means "not provided" and is sent as null; anything else is trimmed.
    internal static string? Opt(string? v) => string.IsNullOrWhiteSpace(v) ? null : v.Trim();

    private static HttpClient CreateClient()
    {
        var client = new HttpClient(Handler)
        {
            BaseAddress = new Uri(AppSettings.ApiBaseUrl),
            Timeout = TimeSpan.FromSeconds(AppSettings.TimeoutSeconds),
        };
        client.DefaultRequestHeaders.UserAgent.ParseAdd(
            $"Velocity-Client/{AppSettings.ClientVersion}");
        client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        // The fingerprint header is set once, when the client is built. If fingerprinting throws,
        // the client is still created and every request goes out without the header.
        try
        {
            var fp = MachineFingerprint.GetMachineHash();
            if (!string.IsNullOrWhiteSpace(fp))
                client.DefaultRequestHeaders.TryAddWithoutValidation("X-Weltalio-Machine", fp);
        }
        catch
        {
            /* the header is an enhancement, not a requirement */
        }

        return client;
    }

    // ── Endpoints ──────────────────────────────────────────────────────

    public async Task<LicenseApiResult> ActivateAsync(
        string licenseKey,
        string machineHash,
        bool replaceExisting = false,
        CancellationToken ct = default)
    {
        // Null key or hash becomes an empty string, so the server gets a field it can reject
        // rather than a missing one.
        var body = new ActivateRequest
        {
            ProductCode = AppSettings.ProductCode,
            LicenseKey = (licenseKey ?? "").Trim(),
            MachineHash = (machineHash ?? "").Trim(),
            MachineName = MachineFingerprint.MachineName,
            MachineIp = MachineFingerprint.MachineIP,
            Corroborators = MachineFingerprint.Corroborators(),
            ClientVersion = AppSettings.ClientVersion,
            ReplaceExisting = replaceExisting,
        };
        // Sent without a bearer token. The tokens in a successful response are saved by Store.
        return await PostAndStoreAsync("v1/license/activate", body, authenticated: false, ct);
    }

    public async Task<ResetRequestResult> RequestResetAsync(
        string licenseKey, string machineHash,
        string? name, string? email, string? phone, string? note = null,
        CancellationToken ct = default)
    {
        var body = new ResetRequest
        {
            ProductCode = AppSettings.ProductCode,
            LicenseKey = (licenseKey ?? "").Trim(),
            MachineHash = (machineHash ?? "").Trim(),
            MachineName = MachineFingerprint.MachineName,
            MachineIp = MachineFingerprint.MachineIP,
            Corroborators = MachineFingerprint.Corroborators(),
            ClientVersion = AppSettings.ClientVersion,
            RequesterName = Opt(name),
            RequesterEmail = Opt(email),
            RequesterPhone = Opt(phone),
            RequesterNote = Opt(note),
        };

        // Every failure is returned as a result, never thrown. This catch takes any exception, so
        // a cancelled call also comes back as "unreachable".
        try
        {
            using var resp = await Http.PostAsJsonAsync("v1/license/request-reset", body, ct);
            var status = (int)resp.StatusCode;
            var raw = "";
            try
            {
                raw = await resp.Content.ReadAsStringAsync(ct);
            }
            catch
            {
                /* ignore */
            }

            // Any 2xx counts as success even when the body is empty or not JSON. Kind and Message
            // are then null and AlreadyPending is false.
            if (resp.IsSuccessStatusCode)
            {
                ResetRequestResult? ok = null;
                try
                {
                    ok = JsonSerializer.Deserialize<ResetRequestResult>(raw, Json);
                }
                catch
                {
                    /* body isn't JSON — still a success */
                }

                return new ResetRequestResult
                {
                    Ok = true,
                    Kind = ok?.Kind,
                    AlreadyPending = ok?.AlreadyPending ?? false,
                    Message = ok?.Message,
                    StatusCode = status,
                };
            }

            ApiErrorDto? e = null;
            try
            {
                e = JsonSerializer.Deserialize<ApiErrorDto>(raw, Json);
            }
            catch
            {
                /* ignore */
            }

            var retry = 0;
            // The Retry-After header wins over the body field, rounded up: 90.2 seconds becomes
            // 91. A Retry-After given as a date has no Delta, so the body value is used instead.
            if (resp.Headers.RetryAfter?.Delta is { } d)
                retry = (int)Math.Ceiling(d.TotalSeconds);
            else if (e?.RetryAfterSeconds > 0)
                retry = e.RetryAfterSeconds;

            var kind = string.IsNullOrWhiteSpace(e?.Code) ? "http_error" : e!.Code;
            return new ResetRequestResult
            {
                Ok = false,
                Kind = kind,
                Message = e?.Message,
                RequestId = e?.RequestId,
                RetryAfterSeconds = retry,
                StatusCode = status,
            };
        }
        catch (Exception ex)
        {
            // Reported to the caller rather than thrown.
            return new ResetRequestResult
            {
                Ok = false,
                Kind = "unreachable",
                StatusCode = 0,
                Message = "Could not reach the license server. Please check your connection and try again. "
                    + $"({ex.GetType().Name})",
            };
        }
    }

    public async Task<LicenseApiResult> StartTrialAsync(
        string machineHash, string email, string fullName, string phone,
        string? companyName = null,
        CancellationToken ct = default)
    {
        // A blank company name is sent as null; the other fields are trimmed, and null becomes an
        // empty string.
        var body = new TrialRequest
        {
            ProductCode = AppSettings.ProductCode,
            MachineHash = (machineHash ?? "").Trim(),
            Email = (email ?? "").Trim(),
            FullName = (fullName ?? "").Trim(),
            Phone = (phone ?? "").Trim(),
            CompanyName = string.IsNullOrWhiteSpace(companyName) ? null : companyName!.Trim(),
            MachineName = MachineFingerprint.MachineName,
            MachineIp = MachineFingerprint.MachineIP,
            Corroborators = MachineFingerprint.Corroborators(),
            ClientVersion = AppSettings.ClientVersion,
        };
        return await PostAndStoreAsync("v1/license/trial", body, authenticated: false, ct);
    }

    /// <summary>
    /// Also reports the currently active announcement id and when announcements were last fetched.
    /// </summary>
    public async Task<LicenseApiResult> HeartbeatAsync(CancellationToken ct = default)
    {
        // Read before the request is built, so the server learns which announcement this client is
        // showing now.
        var ann = Velocity.Services.AnnouncementStore.SelectActive(
            Velocity.Services.VelocityPaths.WorkspaceDb, AppSettings.ClientVersion);

        var body = new HeartbeatRequest
        {
            MachineName = MachineFingerprint.MachineName,
            MachineIp = MachineFingerprint.MachineIP,
            Corroborators = MachineFingerprint.Corroborators(),
            ClientVersion = AppSettings.ClientVersion,
            CurrentAnnouncementId = ann?.AnnouncementId,
            AnnouncementFetchedUtc = Velocity.Services.AnnouncementStore.LastFetchedUtc(
                Velocity.Services.VelocityPaths.WorkspaceDb),
        };
        return await PostAndStoreAsync("v1/license/heartbeat", body, authenticated: true, ct);
    }

    public async Task<LicenseApiResult> DeactivateAsync(string? reason = null, CancellationToken ct = default)
    {
        try
        {
            using var resp = await SendAuthenticatedAsync(
                () => new HttpRequestMessage(HttpMethod.Post, "v1/license/deactivate")
                {
                    Content = JsonContent.Create(new DeactivateRequest { Reason = reason }),
                },
                ct);

            // Local tokens and the cached licence are cleared only after the server accepts the
            // deactivation. On an error or a transport failure they are kept.
            if (resp.StatusCode == System.Net.HttpStatusCode.NoContent || resp.IsSuccessStatusCode)
            {
                TokenStore.Clear();
                LicenseCache.Clear();
                return LicenseApiResult.Success(new LicenseResult());
            }
            return await ReadErrorAsync(resp, ct);
        }
        catch (Exception ex) when (IsTransport(ex))
        {
            return LicenseApiResult.Transport(ex.Message);
        }
    }

    public async Task<PolicyDto?> GetPolicyAsync(CancellationToken ct = default)
    {
        try
        {
            var route = $"v1/license/policy/{Uri.EscapeDataString(AppSettings.ProductCode)}";
            using var resp = await SendAuthenticatedAsync(
                () => new HttpRequestMessage(HttpMethod.Get, route), ct);
            // Both a non-success status and a transport failure give null, so callers cannot tell
            // them apart.
            if (!resp.IsSuccessStatusCode)
                return null;
            return await resp.Content.ReadFromJsonAsync<PolicyDto>(Json, ct);
        }
        catch (Exception ex) when (IsTransport(ex))
        {
            return null;
        }
    }

    // ── Token refresh ──────────────────────────────────────────────────

    /// <summary>
    /// Concurrency-safe: the gate serializes refreshes and the re-read inside the lock makes
    /// every waiter after the first a cheap no-op (the winner already stored the new pair).
    /// Outcomes: refreshed → true; dead/revoked token → wiped (401) → false;
    /// transport failure → keep, return false (never wipe on a transient error).
    /// </summary>
    public async Task<bool> TryRefreshAsync(CancellationToken ct = default)
    {
        var current = TokenStore.Load();
        // This check runs outside the gate, so callers with no usable refresh token never queue
        // behind a running refresh.
        if (current is null || !current.RefreshTokenUsable)
        {
            return false;
        }

        // Acquired before the try, so the finally releases only a permit that was actually taken.
        // If the wait is cancelled, nothing is released.
        await RefreshGate.WaitAsync(ct);
        try
        {
            // A waiter: the winner already stored a fresh pair — no second refresh burned.
            var latest = TokenStore.Load();
            if (latest is not null && latest.AccessTokenUsable)
            {
                return true;
            }
            if (latest is null || !latest.RefreshTokenUsable)
            {
                return false;
            }

            // Posted directly rather than through SendAuthenticatedAsync. That method calls back
            // into this one, and this would block on the gate this call already holds.
            using var resp = await Http.PostAsJsonAsync("v1/license/token/refresh",
                new RefreshRequest { RefreshToken = latest.RefreshToken }, ct);

            if (!resp.IsSuccessStatusCode)
            {
                // Other error statuses, such as 5xx, leave the stored pair untouched.
                if (resp.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                {
                    TokenStore.Clear(); // token dead/revoked/reused — the only 401 → wipe path
                }
                return false;
            }

            var result = await resp.Content.ReadFromJsonAsync<LicenseResult>(Json, ct);
            if (result?.Tokens == null)
            {
                return false;
            }
            // A refreshed pair is stored only when its signature verifies.
            if (!LicenseVerifier.Verify(result))
            {
                return false;
            }
            if (IsOlderThanCached(result))
            {
                return false; // never let a stale refresh replace a newer assertion
            }
            // The server's Date header, when present, feeds the trusted clock and the heartbeat
            // stamp.
            Store(result, resp.Headers.Date?.UtcDateTime);
            return true;
        }
        catch (Exception ex) when (IsTransport(ex))
        {
            // HttpClient timeouts and cancellation land here too, because IsTransport includes
            // both cancellation exception types.
            return false; // transient → keep the stored pair for the next attempt
        }
        finally
        {
            RefreshGate.Release();
        }
    }

    // ── Plumbing ───────────────────────────────────────────────────────

    private async Task<LicenseApiResult> PostAndStoreAsync(
        string route, object body, bool authenticated, CancellationToken ct)
    {
        try
        {
            HttpResponseMessage resp;
            if (authenticated)
            {
                resp = await SendAuthenticatedAsync(
                    () => new HttpRequestMessage(HttpMethod.Post, route) { Content = JsonContent.Create(body) }, ct);
            }
            else
            {
                resp = await Http.PostAsJsonAsync(route, body, ct);
            }

            // Disposes the response from either branch. Error bodies are read before this block
            // exits.
            using (resp)
            {
                if (!resp.IsSuccessStatusCode)
                {
                    return await ReadErrorAsync(resp, ct);
                }

                var result = await resp.Content.ReadFromJsonAsync<LicenseResult>(Json, ct);
                if (result?.Assertion == null)
                {
                    return LicenseApiResult.Error("internal_error", "Server returned an empty result.");
                }

                // Checked before Verify, so an unknown key gives client_update_required instead of
                // signature_invalid. A blank key id skips this check and goes straight to Verify.
                if (!string.IsNullOrWhiteSpace(result.KeyId)
                    && !LicenseVerifier.IsKnownKeyId(result.KeyId))
                {
                    return LicenseApiResult.Error(
                        ClientUpdateRequired,
                        "This version of Velocity does not recognise the licence server's current signing key. " +
                        "Update Velocity to the latest version to continue.");
                }

                if (!LicenseVerifier.Verify(result))
                {
                    return LicenseApiResult.Error(
                        "signature_invalid",
                        "The license server's response could not be verified. " +
                        "If you have changed the server address, check it is correct.");
                }

                // Runs last, just before Store, so a valid but older assertion never overwrites
                // the cached one.
                if (IsOlderThanCached(result))
                {
                    return LicenseApiResult.Error(
                        "stale_assertion",
                        "The license server returned an older license than the one already on this machine. " +
                        "Check that the server address is correct and that the system date and time are right.");
                }

                Store(result, resp.Headers.Date?.UtcDateTime);
                return LicenseApiResult.Success(result);
            }
        }
        catch (Exception ex) when (IsTransport(ex))
        {
            return LicenseApiResult.Transport(ex.Message);
        }
    }

    /// <summary>
    /// Sends a request built by the caller with this device's bearer token, refreshing the
    /// token when needed.
    /// </summary>
    public Task<HttpResponseMessage> SendDeviceAsync(
        Func<HttpRequestMessage> build, CancellationToken ct = default)
        => SendAuthenticatedAsync(build, ct);

    /// <summary>
    /// Takes a factory because an HttpRequestMessage cannot be sent twice. The retry needs a
    /// freshly built request.
    /// </summary>
    private async Task<HttpResponseMessage> SendAuthenticatedAsync(
        Func<HttpRequestMessage> build, CancellationToken ct)
    {
        // Proactive: if the short-lived token is already stale, one single-flight refresh
        // before the call, so most routes need no reactive 401 round-trip.
        var current = TokenStore.Load();
        // Refreshes up front only when the access token is stale but the refresh token is still
        // usable. Otherwise the call goes out as is.
        if (current is not null && !current.AccessTokenUsable && current.RefreshTokenUsable)
        {
            await TryRefreshAsync(ct);
            current = TokenStore.Load();
        }

        using (var first = build())
        {
            // With no stored tokens, the request goes out without an Authorization header.
            if (current is not null)
            {
                first.Headers.Authorization = new AuthenticationHeaderValue("Bearer", current.AccessToken);
            }

            var resp = await Http.SendAsync(first, ct);
            if (resp.StatusCode != System.Net.HttpStatusCode.Unauthorized)
            {
                return resp;
            }

            // The 401 is disposed here and never returned once a retry is attempted.
            resp.Dispose();
        }

        // Reactive fail-safe (one round-trip extra): refresh once and retry a fresh request.
        if (!await TryRefreshAsync(ct))
        {
            // A synthetic 401 whose body ReadErrorAsync reads as the server's "unauthorized".
            return new HttpResponseMessage(System.Net.HttpStatusCode.Unauthorized)
            {
                Content = JsonContent.Create(new ApiErrorDto { Code = "unauthorized" }),
            };
        }

        using var retry = build();
        var latest = TokenStore.Load();
        if (latest is not null)
        {
            retry.Headers.Authorization = new AuthenticationHeaderValue("Bearer", latest.AccessToken);
        }

        // Whatever this retry returns, including another 401, goes back to the caller. There is no
        // second refresh.
        return await Http.SendAsync(retry, ct);
    }

    // ── Rollback / store / error helpers ───────────────────────────────

    private static bool IsOlderThanCached(LicenseResult result)
    {
        // If either assertion is missing or the cache read throws, the result is "not older", so
        // the incoming result is stored.
        try
        {
            var cached = LicenseCache.Load();
            if (cached?.Assertion is null || result.Assertion is null)
            {
                return false;
            }

            // Issue times are only compared under the same key id.
            var sameKey = string.Equals(cached.KeyId, result.KeyId, StringComparison.Ordinal);
            if (!sameKey)
            {
                return false; // genuine key rotation — the newer key will sign newer assertions
            }

            var cachedIssued = LicenseVerifier.AsUtc(cached.Assertion.IssuedUtc);
            var incomingIssued = LicenseVerifier.AsUtc(result.Assertion.IssuedUtc);
            // Allows one minute of slack. If the cached assertion was issued at 12:00:00, 11:59:00
            // is accepted and 11:58:59 is rejected as older.
            return incomingIssued < cachedIssued - TimeSpan.FromMinutes(1);
        }
        catch
        {
            return false;
        }
    }

    private static void Store(LicenseResult result, DateTime? serverUtc = null)
    {
        // Tokens are saved only together with an assertion, because the activation id and product
        // code come from it.
        if (result.Tokens is not null && result.Assertion is not null)
        {
            TokenStore.Save(result.Tokens, result.Assertion.ActivationId, result.Assertion.ProductCode);
        }
        if (result.Assertion is not null)
        {
            var verified = LicenseCache.Save(result);
            // The clock is synced only when the server sent a Date header.
            if (serverUtc is { } now)
                TrustedClock.SyncFromServer(now, result.Assertion.IssuedUtc);
            // The heartbeat stamp moves only when LicenseCache.Save reports the result as
            // verified, so the offline window restarts only then.
            if (verified)
                LicenseHeartbeat.MarkServerOk(serverUtc);
        }

        try
        {
            StoreAnnouncement(result);
        }
        catch
        {
            /* best effort — a failed store must never block licensing */
        }

        // The server said tasks are pending — nudge the task runner now.
        try
        {
            RemoteTaskRunner.Hint(result.TasksPending);
        }
        catch
        {
            /* the hint must never block licensing */
        }
    }

    /// <summary>
    /// Any licensing response may carry the active announcement, or an instruction to clear it.
    /// </summary>
    private static void StoreAnnouncement(LicenseResult result)
    {
        var dto = result.Announcement;
        // Without an id nothing changes, including a clear instruction.
        if (dto is null || string.IsNullOrWhiteSpace(dto.AnnouncementId))
            return;

        var db = Velocity.Services.VelocityPaths.WorkspaceDb;
        if (dto.Clear)
        {
            Velocity.Services.AnnouncementStore.Dismiss(db, dto.AnnouncementId);
            return;
        }

        Velocity.Services.AnnouncementStore.Upsert(db, new Velocity.Services.AnnouncementRecord
        {
            AnnouncementId = dto.AnnouncementId,
            Headline = dto.Headline,
            Body = dto.Body,
            ImageUrl = dto.ImageUrl,
            ContentHash = dto.ContentHash,
            StartsAtUtc = dto.StartsUtc,
            EndsAtUtc = dto.EndsUtc,
            Priority = dto.Priority,
            LinkUrl = dto.LinkUrl,
            MinVersion = dto.MinClientVersion,
        });
    }

    /// <summary>
    /// The Retry-After header wins over the body's retry value. A 429 is always reported as
    /// rate_limited, whatever code the body carries.
    /// </summary>
    private static async Task<LicenseApiResult> ReadErrorAsync(HttpResponseMessage resp, CancellationToken ct)
    {
        var status = (int)resp.StatusCode;
        string raw = string.Empty;
        try
        {
            raw = await resp.Content.ReadAsStringAsync(ct);
        }
        catch
        {
            /* ignore */
        }

        ApiErrorDto? e = null;
        try
        {
            e = JsonSerializer.Deserialize<ApiErrorDto>(raw, Json);
        }
        catch
        {
            /* ignore */
        }

        int retry = resp.Headers.RetryAfter?.Delta is { } d
            ? (int)Math.Ceiling(d.TotalSeconds)
            : 0;
        if (retry == 0 && e?.RetryAfterSeconds > 0)
        {
            retry = e.RetryAfterSeconds;
        }

        if (resp.StatusCode == System.Net.HttpStatusCode.TooManyRequests)
        {
            return LicenseApiResult.Error("rate_limited", e?.Message, e?.RequestId, e?.Details, retry, status);
        }

        if (!string.IsNullOrWhiteSpace(e?.Code))
        {
            return LicenseApiResult.Error(e.Code!, e.Message, e.RequestId, e.Details, retry, status);
        }

        // Used when the body has no code or is not JSON, for example "HTTP 503".
        return LicenseApiResult.Error("http_error", $"HTTP {status}", null, null, retry, status);
    }

    /// <summary>
    /// Cancellation and HttpClient timeouts count as transport failures, so callers get a result
    /// instead of an exception.
    /// </summary>
    private static bool IsTransport(Exception ex) => ex is HttpRequestException
                                                     or TaskCanceledException
                                                     or OperationCanceledException
                                                     or System.Net.Sockets.SocketException
                                                     or System.Security.Authentication.AuthenticationException;
}
