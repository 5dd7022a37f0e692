/*
 * Privilege strings checked against the caller's authorization. The store checks WriteTag for
 * every tag it updates and CreateTag when the tag does not exist yet.
 */
using System.Collections.Generic;

namespace NationalInstruments.Skyline.TagIngestion
{
    public static class TagPrivileges
    {
        public const string CreateTag = @"tag:CreateTagMetadata";
        public const string ReadTag = @"tag:QueryTagValue";
        public const string WriteTag = @"tag:UpdateTagValue";
        public const string UpdateTag = @"tag:UpdateTagMetadata";
        public const string DeleteTag = @"tag:DeleteTagMetadata";

        public const string ManageSelections = @"tag-selection:Manage";
        public const string ManageSubscriptions = @"tag-subscription:Manage";

        /// <summary>
        /// A selection is created with the read, write and delete privileges together.
        /// </summary>
        public static readonly IReadOnlyList<string> CreateSelection = new[] { ReadTag, WriteTag, DeleteTag };
    }
}
