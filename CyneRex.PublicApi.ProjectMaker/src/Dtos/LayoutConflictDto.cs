using System.Collections.Generic;

namespace CyneRex.PublicApi.ProjectMaker.Dtos
{
    /// <summary>
    /// A group whose proposed rectangle overlaps other groups or static blocks.
    /// </summary>
    public class LayoutConflictDto
    {
        public string GroupId { get; set; }

        public List<string> ConflictingGroupIds { get; set; }

        public List<string> ConflictingStaticBlocks { get; set; }
    }
}
