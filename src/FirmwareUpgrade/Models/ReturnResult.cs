/*
 * Carries the outcome of a firmware download: a success flag and a message. The static members are
 * expression-bodied, so every read builds a new instance, and a caller can change one result
 * without affecting any other. SuccessReturn is the only preset with Success true. Success is a
 * public field, while ResultMessage is a property.
 */
namespace FirmwareUpgrade.Models
{
    public class ReturnResult
    {
        public bool Success;
        public string ResultMessage { get; set; } = default!;

        /// <summary>
        /// "=&gt;" rather than "= new ... { get; }" is what makes each access return a fresh
        /// object.
        /// </summary>
        public static ReturnResult SuccessReturn => new() { Success = true, ResultMessage = "Download firmware successfully" };
        public static ReturnResult FailedReturn => new() { Success = false, ResultMessage = "Download firmware failed" };

        public static ReturnResult RadioFeedbackMismatchReturn => new() { Success = false, ResultMessage = "Download firmware failed:Radio Feedback Mismatch" };
        public static ReturnResult DataFeedbackMismatchReturn => new() { Success = false, ResultMessage = "Download firmware failed:Downloaded file data does not match." };
        public static ReturnResult LastFeedbackMismatchReturn => new() { Success = false, ResultMessage = "Download firmware failed:The last package did not provide a matching feedback." };
        public static ReturnResult FirstFeedbackMismatchReturn => new() { Success = false, ResultMessage = "Download firmware failed:Frame 0 feedback mismatch" };
        public static ReturnResult HandshakeFailedReturn => new() { Success = false, ResultMessage = "Download firmware failed:Handshake failed" };

    }
}
