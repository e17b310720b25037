/*
 * The exceptions the client throws to its callers: CmsException for any failure of the service or
 * of the sign-in, and one subclass for each kind of problem the service reports.
 */
using System;
using System.Collections.ObjectModel;

namespace Dalnonix.Cms.Preview1
{
    public class CmsException : Exception
    {
        public CmsException(string? message) : base(message)
        {
        }

        public CmsException(string? message, Exception? innerException) : base(message, innerException)
        {
        }
    }

    public class ResourceNotFoundException(string? message) : CmsException(message);

    public class UnauthorizedException(string? message, Exception? innerException) : CmsException(message, innerException);

    public class AccessDeniedException(string? message, Exception? innerException) : CmsException(message, innerException);

    public class ConflictingResourceException(string? message) : CmsException(message);

    public class InvalidModelException(string? message, Exception? innerException) : CmsException(message, innerException)
    {
        /// <summary>
        /// The messages for each field of the model that the service refused.
        /// </summary>
        public required ModelErrorDictionary Errors { get; init; }
    }

    public class RestrictedResourceException(string? message) : CmsException(message);

    public class OutdatedResourceException(string? message) : CmsException(message);

    public class ConflictingDependencyException(string? message) : CmsException(message);

    public class InvalidResourceOperationException(string? message) : CmsException(message);

    public class BreakingChangesException(string? message) : CmsException(message);

    public class ModelErrorDictionary(IDictionary<string, IEnumerable<string>> errors)
        : ReadOnlyDictionary<string, IEnumerable<string>>(errors);
}
