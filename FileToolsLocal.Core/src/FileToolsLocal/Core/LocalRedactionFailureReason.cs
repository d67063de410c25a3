/*
 * Reasons a local redaction can fail; Unknown is zero, so an unset value reads as Unknown.
 */
namespace FileToolsLocal.Core;

public enum LocalRedactionFailureReason
{
    Unknown,
    NoCategoriesSelected,
    InputTooLarge,
    TooManyFindings,
    DetectorUnavailable,
    DetectorFailed,
    DetectorTimedOut,
    InvalidDetectorResult,
    DetectorReportTooLarge,
    InvalidProtectionTerms,
    PolicyChanged
}
