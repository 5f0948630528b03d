/*
 * Collects what happened during one manual clipboard capture and renders it as a single key=value
 * log line. As the capture runs, callers record the chosen backend, advance the stage and note
 * native-bridge or image-read failure codes. They then call one Complete method, which sets the
 * outcome and reason. CompleteEmpty and CompleteException read the stage and failure codes already
 * recorded, so those must be set first. Format reads all of this state and converts each enum to a
 * fixed lowercase label.
 */
using System;
using System.IO;
using System.Text;
using VellaTor.Core.Clipboard;

namespace VellaTor.Launcher.Cross.Services
{
    internal sealed class ManualCaptureDiagnostics
    {
        /// <summary>
        /// Last stage passed to Advance; CompleteException uses it to choose between the native,
        /// item-validation and other reasons.
        /// </summary>
        internal ManualCaptureStage Stage { get; private set; }
        internal ManualCaptureBackend Backend { get; private set; }
        internal ManualCaptureOutcome Outcome { get; private set; }
        internal MacClipboardPipeBridge.FailureCode NativeFailure { get; private set; }
        internal ClipboardImageReadFailure ImageFailure { get; private set; }

        internal void SelectBackend(ManualCaptureBackend backend) => Backend = backend;
        internal void Advance(ManualCaptureStage stage) => Stage = stage;
        internal void ObserveNative(MacClipboardPipeBridge.FailureCode code) => NativeFailure = code;
        internal void ObserveImage(ClipboardImageReadFailure code) => ImageFailure = code;

        /// <summary>
        /// Resets the reason to none but leaves any error type recorded by an earlier
        /// CompleteException.
        /// </summary>
        internal void CompleteSuccess()
        {
            Outcome = ManualCaptureOutcome.Success;
            _reason = "none";
        }

        internal void CompleteEmpty()
        {
            // No image failure means the clipboard simply had nothing; any recorded image failure
            // turns the result into Refused, e.g. ImageFailure TooLarge gives outcome refused with
            // reason too_large.
            Outcome = ImageFailure == ClipboardImageReadFailure.None
                ? ManualCaptureOutcome.Empty
                : ManualCaptureOutcome.Refused;
            _reason = ImageFailure switch
            {
                ClipboardImageReadFailure.None => "no_content",
                ClipboardImageReadFailure.NoReadableBytes => "image_no_readable_bytes",
                ClipboardImageReadFailure.Undecodable => "image_undecodable",
                ClipboardImageReadFailure.TooLarge => "too_large",
                _ => "image_read_unknown",
            };
        }

        internal void CompleteUnavailable()
        {
            Outcome = ManualCaptureOutcome.Unavailable;
            _reason = "provider_unavailable";
        }

        internal void CompleteCanceled()
        {
            Outcome = ManualCaptureOutcome.Canceled;
            _reason = "capture_context_changed";
        }

        internal void CompleteException(Exception error)
        {
            // Switch arms are tested top to bottom, so an exception matching an earlier arm never
            // reaches a later one; this type label is kept even when the logic below maps the
            // error to a different outcome.
            _type = error switch
            {
                OperationCanceledException => "canceled",
                ClipboardBundleFormatException => "bundle_format",
                EncoderFallbackException or DecoderFallbackException => "encoding",
                FormatException => "format",
                InvalidOperationException => "invalid_operation",
                NotSupportedException => "unsupported",
                IOException => "io",
                _ => "unexpected",
            };

            // Cancellation reuses CompleteCanceled's outcome and reason, except during
            // NativeRevision, where the reason becomes revision_unverified_or_changed; the type
            // stays canceled.
            if (error is OperationCanceledException)
            {
                CompleteCanceled();
                if (Stage == ManualCaptureStage.NativeRevision)
                {
                    _reason = "revision_unverified_or_changed";
                }
                return;
            }

            // Any error other than cancellation during NativeCapture is judged by NativeFailure,
            // not by exception type. The five codes listed below make it Refused, while others
            // such as Timeout or Pipe stay Unavailable; the reason is native_capture_unavailable
            // in both cases.
            if (Stage == ManualCaptureStage.NativeCapture)
            {
                Outcome = ManualCaptureOutcome.Unavailable;
                _reason = "native_capture_unavailable";
                var code = NativeFailure;
                if (code is MacClipboardPipeBridge.FailureCode.BoardUnavailable
                    or MacClipboardPipeBridge.FailureCode.ItemCount
                    or MacClipboardPipeBridge.FailureCode.RevisionChanged
                    or MacClipboardPipeBridge.FailureCode.CaptureSize
                    or MacClipboardPipeBridge.FailureCode.CaptureDecode)
                {
                    Outcome = ManualCaptureOutcome.Refused;
                }
                return;
            }

            // Size is checked before the format group, so an oversized bundle reports too_large.
            if (error is ClipboardBundleTooLargeException)
            {
                Outcome = ManualCaptureOutcome.Refused;
                _reason = "too_large";
                return;
            }
            if (error is ClipboardBundleFormatException
                or FormatException
                or EncoderFallbackException
                or DecoderFallbackException)
            {
                Outcome = ManualCaptureOutcome.Refused;
                // A format-family error at ItemValidate is reported as multiple_items; a
                // FormatException at TextPrepare instead yields refused, representation_invalid,
                // type format.
                _reason = Stage == ManualCaptureStage.ItemValidate
                    ? "multiple_items"
                    : "representation_invalid";
                return;
            }

            // Everything else is an error, while the type label can still be io, unsupported or
            // invalid_operation from the classification above.
            Outcome = ManualCaptureOutcome.Error;
            _reason = "unexpected";
        }

        /// <summary>
        /// Example: on a fresh instance, SelectBackend(MacNative), Advance(ImageRead),
        /// ObserveImage(TooLarge) and CompleteEmpty put stage=image_read outcome=refused
        /// reason=too_large type=none backend=mac_native image=too_large into this line.
        /// </summary>
        internal string Format() =>
            $"manual.clipboard.capture stage={StageLabel(Stage)} " +
            $"outcome={OutcomeLabel(Outcome)} reason={_reason} type={_type} " +
            $"backend={BackendLabel(Backend)} native={NativeLabel(NativeFailure)} " +
            $"image={ImageLabel(ImageFailure)}";

        /// <summary>
        /// Values without an arm print as unknown; this method and NativeLabel are internal, so
        /// other code can reuse the same labels.
        /// </summary>
        internal static string StageLabel(ManualCaptureStage stage) => stage switch
        {
            ManualCaptureStage.Provider => "provider",
            ManualCaptureStage.IsolatedRead => "isolated_read",
            ManualCaptureStage.NativeCapture => "native_capture",
            ManualCaptureStage.ProviderRead => "provider_read",
            ManualCaptureStage.ItemValidate => "item_validate",
            ManualCaptureStage.ImageRead => "image_read",
            ManualCaptureStage.TextPrepare => "text_prepare",
            ManualCaptureStage.NativeRevision => "native_revision",
            ManualCaptureStage.SnapshotValidate => "snapshot_validate",
            ManualCaptureStage.BundleSelect => "bundle_select",
            ManualCaptureStage.UiCommit => "ui_commit",
            _ => "unknown",
        };

        private static string OutcomeLabel(ManualCaptureOutcome outcome) => outcome switch
        {
            ManualCaptureOutcome.Pending => "pending",
            ManualCaptureOutcome.Success => "success",
            ManualCaptureOutcome.Empty => "empty",
            ManualCaptureOutcome.Unavailable => "unavailable",
            ManualCaptureOutcome.Refused => "refused",
            ManualCaptureOutcome.Canceled => "canceled",
            ManualCaptureOutcome.Error => "error",
            _ => "unknown",
        };

        private static string BackendLabel(ManualCaptureBackend backend) => backend switch
        {
            ManualCaptureBackend.Isolated => "isolated",
            ManualCaptureBackend.OwnPublication => "own_publication",
            ManualCaptureBackend.MacNative => "mac_native",
            ManualCaptureBackend.WindowsProvider => "windows_provider",
            ManualCaptureBackend.OtherProvider => "other_provider",
            _ => "unknown",
        };

        private static string ImageLabel(ClipboardImageReadFailure code) => code switch
        {
            ClipboardImageReadFailure.None => "none",
            ClipboardImageReadFailure.NoReadableBytes => "no_readable_bytes",
            ClipboardImageReadFailure.Undecodable => "undecodable",
            ClipboardImageReadFailure.TooLarge => "too_large",
            _ => "unknown",
        };

        internal static string NativeLabel(MacClipboardPipeBridge.FailureCode code) => code switch
        {
            MacClipboardPipeBridge.FailureCode.None => "none",
            MacClipboardPipeBridge.FailureCode.UnsupportedPlatform => "unsupported_platform",
            MacClipboardPipeBridge.FailureCode.ProcessStart => "process_start",
            MacClipboardPipeBridge.FailureCode.Pipe => "pipe",
            MacClipboardPipeBridge.FailureCode.ChildExit => "child_exit",
            MacClipboardPipeBridge.FailureCode.Timeout => "timeout",
            MacClipboardPipeBridge.FailureCode.Bounds => "bounds",
            MacClipboardPipeBridge.FailureCode.Frame => "frame",
            MacClipboardPipeBridge.FailureCode.Base64 => "base64",
            MacClipboardPipeBridge.FailureCode.BoardUnavailable => "board_unavailable",
            MacClipboardPipeBridge.FailureCode.ItemCount => "item_count",
            MacClipboardPipeBridge.FailureCode.RevisionChanged => "revision_changed",
            MacClipboardPipeBridge.FailureCode.CaptureSize => "capture_size",
            MacClipboardPipeBridge.FailureCode.CaptureDecode => "capture_decode",
            _ => "unknown",
        };

        /// <summary>
        /// Both start as none; every Complete method replaces _reason, but only CompleteException
        /// sets _type, so a reused instance keeps an earlier error type.
        /// </summary>
        private string _reason = "none";
        private string _type = "none";
    }
}
