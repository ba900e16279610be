/*
 * Deletes one cue and renumbers the cue references held by every show.
 */
using System;
using System.Linq;

namespace LedMatrixArtNetStudio.Core
{
    public static class CueEditing
    {
        /// <summary>
        /// Removes the cue at <paramref name="index"/> and updates every show's cue list: references
        /// to the removed cue are dropped and references to later cues are shifted down by one.
        /// </summary>
        public static void Delete(StudioProject project, int index)
        {
            if (index < 0 || index >= project.Cues.Count)
                throw new ArgumentOutOfRangeException(nameof(index));

            project.Cues.RemoveAt(index);

            // Example: deleting index 1 turns a show's [0, 1, 3, 1] into [0, 3] and then [0, 2];
            // every copy of the index is dropped, the order is kept, and each show gets a new
            // list.
            foreach (var show in project.Shows)
                show.CueIndices = show.CueIndices
                    .Where(i => i != index)
                    .Select(i => i > index ? i - 1 : i)
                    .ToList();
        }
    }
}
