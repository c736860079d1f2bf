/*
 * Carries a pairing QR code's text, session token, UTC expiry and verification flag.
 */
using System;

namespace drarenix.Tools.Sync;

public sealed record PairingQrPayload(
    string QrText,
    string SessionToken,
    DateTime ExpiresAtUtc,
    bool EmailVerificationRequired = false);
