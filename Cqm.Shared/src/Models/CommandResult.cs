/*
 * Defines command outcomes: a non-generic result with success and an optional failure reason, and
 * a generic one that also carries a value on success.
 */
namespace Cqm.Shared.Models
{
    public class CommandResult
    {
        public string Reason { get; set; }

        public bool Succeeded { get; set; }

        /// <summary>
        /// Succeeded keeps its default of false, and the reason defaults to an empty string.
        /// </summary>
        public static CommandResult Failed(string reason = "")
        {
            return new CommandResult { Reason = reason };
        }

        public static CommandResult Success()
        {
            return new CommandResult { Succeeded = true };
        }
    }

    public class CommandResult<T>
    {
        public bool Successed { get; set; }
        public T Result { get; set; }
        public string Reason { get; set; }

        public static CommandResult<T> Success(T result)
        {
            return new CommandResult<T> { Successed = true, Result = result };
        }

        public static CommandResult<T> Failed(string reason)
        {
            return new CommandResult<T> { Successed = false, Reason = reason };
        }
    }
}
