/*
 * Central constants for the service's URL layout and versioning: every path is rooted at
 * /_cms/preview1, and the version string the client reports joins the API name with the contract
 * assembly version.
 */
using System;

namespace Dalnonix.Cms.Preview1
{
    internal static class ServiceInfo
    {
        internal const string ApiVersion = "preview1";

        public const string BasePath = "/_cms/preview1";

        internal const string OpenApiSegment = "docs";

        internal const string HealthCheckSegment = "/info";

        /// <summary>
        /// Evaluates to /_cms/preview1/info, the same path the version middleware pings.
        /// </summary>
        public const string HealthCheckPath = BasePath + HealthCheckSegment;

        public const string TokenPath = "/_cms/preview1/oauth/token";

        /// <summary>
        /// The contract version.
        /// </summary>
        internal static readonly Version ContractVersion = typeof(CmsException).Assembly.GetName().Version!;

        public static readonly string CombinedApiVersion = $"{ApiVersion}-{ContractVersion.ToString(3)}";

        /// <summary>
        /// Response header whose value the version middleware splits on "-" into API name and
        /// contract version.
        /// </summary>
        public const string ServiceVersionHeader = "opti-api-version";

        internal static class Content
        {
            private const string OpenApiDocumentName = "content-openapi.json";

            /// <summary>
            /// Evaluates to /_cms/preview1/docs/content-openapi.json.
            /// </summary>
            public const string OpenApiSpecification = BasePath + "/" + OpenApiSegment + "/" + OpenApiDocumentName;

            public const string ContentPath = "/_cms/preview1/content";

            public const string ContentVersionSegment = "versions";

            public const string ContentCopyCustomMethod = "copy";

            public const string ContentUndeleteCustomMethod = "undelete";

            public const string PathSegment = "path";

            public const string ItemsSegment = "items";

            public const string AssetsSegment = "assets";

            public const string ContentTypesPath = "/_cms/preview1/contenttypes";

            public const string PropertyGroupsPath = "/_cms/preview1/propertygroups";

            public const string PropertyFormatsPath = "/_cms/preview1/propertyformats";

            public const string PackagesPath = "/_cms/preview1/packages";

            public const string LocaleQueryKey = "locale";

            public const string WorkspacesPath = "/_cms/preview1/workspaces";

            public const string WorkspaceItemsSegement = "items";
        }

        internal static class Jobs
        {
            private const string OpenApiDocumentName = "jobs-openapi.json";

            public const string OpenApiSpecification = BasePath + "/" + OpenApiSegment + "/" + OpenApiDocumentName;

            public const string JobsPath = "/_cms/preview1/jobs";
        }
    }
}
