/*
 * Immutable finger entry that BackgroundHost serializes into its fingers payloads.
 */
#nullable enable

namespace ZalmeLix.Tymio.Bridge;

sealed record FingerInfo(string Key, string Sid, string Account, byte SubFactor, string Finger);
