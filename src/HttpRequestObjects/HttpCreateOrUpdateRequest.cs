namespace NationalInstruments.Skyline.TagIngestion.HttpRequestObjects
{
    using System.Collections.Generic;
    using NationalInstruments.Skyline.SkylineMessageLibrary.TagInfoMessages;
    using NationalInstruments.Skyline.SkylineMessageLibrary.TagMessageObjects;
    using NationalInstruments.Skyline.SkylineUtilities;

    /// <summary>
    /// A class that represents an http create or update request.
    /// </summary>
    public class HttpCreateOrUpdateRequest
    {
        /// <summary>
        /// Gets or sets the tags.
        /// </summary>
        public List<HttpTag> Tags { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether or not to merge parameters.
        /// </summary>
        public bool? Merge { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="HttpCreateOrUpdateRequest"/> class.
        /// </summary>
        public HttpCreateOrUpdateRequest()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="HttpCreateOrUpdateRequest"/> class.
        /// </summary>
        /// <param name="tags">A list of tags.</param>
        /// <param name="merge">Whether or not to merge the tags.</param>
        public HttpCreateOrUpdateRequest(List<Tag> tags, bool merge)
        {
            Tags = new List<HttpTag>();
            // A null tags argument throws here, unlike the null check in the conversion method.
            foreach (var tag in tags)
            {
                Tags.Add(new HttpTag(tag));
            }

            Merge = merge;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="HttpCreateOrUpdateRequest"/> class.
        /// </summary>
        /// <param name="tags">A list of tags.</param>
        public HttpCreateOrUpdateRequest(List<Tag> tags)
            : this(tags, false)
        {
        }

        /// <summary>
        /// Performs conversion from <see cref="HttpCreateOrUpdateRequest"/> to <see cref="TagInfoCreateOrUpdateTagsRequest"/>.
        /// </summary>
        /// <returns>Returns a result tuple where the value is an instance of <see cref="TagInfoCreateOrUpdateTagsRequest"/>.</returns>
        public ResultTuple<TagInfoCreateOrUpdateTagsRequest> ToTagInfoCreateOrUpdateTagsRequest()
        {
            var partialTags = new List<PartialTagInfo>();

            // A null list is rejected. An empty list passes and yields an empty request.
            if (Tags == null)
            {
                return new ResultTuple<TagInfoCreateOrUpdateTagsRequest>(
                    new MessageBus.Error(TagErrorCodes.TagsListCannotBeEmptyOrNull));
            }

            foreach (var tag in Tags)
            {
                if (tag == null)
                {
                    return new ResultTuple<TagInfoCreateOrUpdateTagsRequest>(
                        new MessageBus.Error(WebServicesErrorCodes.InvalidJsonValueForKey, "tags"));
                }

                var partialTag = new PartialTagInfo();

                // Only fields that are non-null in the request are flagged as changed, so omitted
                // fields can be told apart from cleared ones during a merge.
                if (tag.Keywords != null)
                {
                    partialTag.Changes |= TagFields.UpdateKeywords;
                }

                if (tag.Properties != null)
                {
                    partialTag.Changes |= TagFields.UpdateProperties;
                }

                if (tag.CollectAggregates != null)
                {
                    partialTag.Changes |= TagFields.UpdateCollectAggregates;
                }

                partialTag.Tag = new Tag
                {
                    Path = tag.Path,
                    Type = tag.Type,
                    Keywords = tag.Keywords,
                    Properties = tag.Properties,
                    CollectAggregates = tag.CollectAggregates != null && tag.CollectAggregates.Value,
                    Workspace = tag.Workspace
                };

                partialTags.Add(partialTag);
            }

            // A missing Merge means false.
            return new ResultTuple<TagInfoCreateOrUpdateTagsRequest>(new TagInfoCreateOrUpdateTagsRequest(partialTags, Merge != null && Merge.Value));
        }
    }
}
