/*
 * Holds the in-memory topic that BcfArchiveWriter serializes. A topic owns its comments,
 * viewpoints and related-topic GUIDs, and each viewpoint owns its selected components. Every list
 * property is get-only and initialized, so it is never null.
 */
using System;
using System.Collections.Generic;

namespace Bcf.Core.Model
{
    // Замечание, как его пишет BcfArchiveWriter: markup.bcf, виды и снимки в папке GUID.
    public sealed class BcfTopic
    {
        /// <summary>
        /// Names the topic's folder in the archive and fills the Topic Guid attribute.
        /// </summary>
        public Guid Guid { get; set; }
        public string TopicType { get; set; }
        public string TopicStatus { get; set; }
        public string Title { get; set; }
        public string Priority { get; set; }
        /// <summary>
        /// Written as repeated Labels elements in 2.1 or as Label elements under one Labels in 3.0,
        /// and also collected into TopicLabels of extensions.xml.
        /// </summary>
        public List<string> Labels { get; } = new List<string>();
        public DateTimeOffset CreationDate { get; set; }
        public string CreationAuthor { get; set; }
        public string AssignedTo { get; set; }
        public string Stage { get; set; }
        public string Description { get; set; }
        public List<Guid> RelatedTopics { get; } = new List<Guid>();
        public List<BcfComment> Comments { get; } = new List<BcfComment>();
        public List<BcfViewpoint> Viewpoints { get; } = new List<BcfViewpoint>();
    }

    public sealed class BcfComment
    {
        public Guid Guid { get; set; }
        public DateTimeOffset Date { get; set; }
        public string Author { get; set; }
        public string Text { get; set; }
    }

    public sealed class BcfViewpoint
    {
        /// <summary>
        /// Names both the .bcfv file and the .png file of this viewpoint.
        /// </summary>
        public Guid Guid { get; set; }
        /// <summary>
        /// A null camera leaves the camera element out of the .bcfv.
        /// </summary>
        public BcfCamera Camera { get; set; }

        // PNG; null — без снимка.
        public byte[] Snapshot { get; set; }
        public List<BcfComponent> Components { get; } = new List<BcfComponent>();
    }

    // Выделенный элемент вида.
    public sealed class BcfComponent
    {
        /// <summary>
        /// Null or empty omits the IfcGuid attribute.
        /// </summary>
        public string IfcGuid { get; set; }
        public string OriginatingSystem { get; set; }
        public string AuthoringToolId { get; set; }
    }
}
