/*
 * Deep-copies an object graph by reflection while handing the thread back every couple of
 * milliseconds. CopyAsync passes the root to the local Node function, which makes each reference
 * object's shell at once, records it in seen and queues the filling of its members. The loop then
 * drains that queue, and each step may call Node again and add more work, so the copy is complete
 * only when the returned task finishes. The seen map and the queue belong to one call, while the
 * property cache is shared by all calls.
 */
using System.Collections;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Reflection;
using System.Text.Json.Serialization;

namespace LedMatrixArtNetStudio.Core;

/// <summary>
/// A copy of an object graph that takes turns between itself and the caller.
///
/// <para>The graph is walked field by field as an explicit work queue, draining a couple of
/// milliseconds before every <c>await</c>, so the copy runs interleaved with the caller's
/// thread instead of blocking it for the whole walk.</para>
///
/// <para>Reference identity is preserved: every distinct source object appears exactly once in
/// the copy, however it is reachable. Reference counts and <c>ReferenceEquals</c> therefore
/// keep their meaning.</para>
/// </summary>
public static class CooperativeSnapshot
{
    // net48 has no public ReferenceEqualityComparer; this one compares the same way.
    private sealed class ReferenceEqualityComparer : IEqualityComparer<object> { public static readonly ReferenceEqualityComparer Instance = new(); public new bool Equals(object? x, object? y) => ReferenceEquals(x, y); public int GetHashCode(object o) => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(o); }
    /// <summary>
    /// MemberwiseClone is protected, so it is reached by reflection; its shallow copy keeps every
    /// field of the source until a queued setter replaces it.
    /// </summary>
    private static readonly MethodInfo Memberwise = typeof(object).GetMethod(
        "MemberwiseClone",
        BindingFlags.Instance | BindingFlags.NonPublic)!;

    /// <summary>
    /// Shared by every call and thread, so the property lookup for a type is done about once.
    /// </summary>
    private static readonly ConcurrentDictionary<Type, PropertyInfo[]> Properties = new();

    public static async Task<T> CopyAsync<T>(
        T source,
        CancellationToken cancellation = default,
        bool omitGeometry = false) where T : class
    {
        // Keyed by reference, not Equals, so two equal but distinct source objects get two copies,
        // and one object reached twice gets one.
        var seen = new Dictionary<object, object?>(ReferenceEqualityComparer.Instance);
        var work = new Queue<Action>();

        // Every node is cloned immediately — one reference copy (MemberwiseClone) and nothing
        // more — so each object's identity is established the instant it is first reached and
        // cycles terminate; the property values, collection entries and array elements are then
        // filled in as queue entries.
        object? Node(object? value)
        {
            if (value is null || value is string || value.GetType().IsValueType)
            {
                return value;
            }

            if (seen.TryGetValue(value, out var done))
            {
                return done;
            }

            var type = value.GetType();

            if (value is IDictionary sourceDictionary)
            {
                var result = (IDictionary)Activator.CreateInstance(type)!;
                seen[value] = result;
                foreach (DictionaryEntry entry in sourceDictionary)
                {
                    // Keys are added as they are, without copying; only values go through Node,
                    // and each entry is added when the queue reaches it.
                    work.Enqueue(() => result.Add(entry.Key, Node(entry.Value)));
                }

                return result;
            }

            if (value is IList sourceList)
            {
                // Arrays are fixed-size, so their slots are assigned by index; other lists are
                // appended to.
                var result = value is Array sourceArray
                    ? Array.CreateInstance(type.GetElementType()!, sourceArray.Length)
                    : (IList)Activator.CreateInstance(type)!;
                seen[value] = result;
                // The count is read once, so the copy gets as many elements as the source had when
                // it was first reached, or fewer if the caller removes some between slices.
                var count = sourceList.Count;
                var index = 0;
                void CopyOne()
                {
                    if (index >= count || index >= sourceList.Count)
                    {
                        return;
                    }

                    var i = index++;
                    if (value is Array)
                    {
                        result[i] = Node(sourceList[i]);
                    }
                    else
                    {
                        result.Add(Node(sourceList[i]));
                    }

                    // One element per turn: the budget below brings control back between every
                    // one of these, so a single long list is never drained within one slice.
                    if (index < count)
                    {
                        work.Enqueue(CopyOne);
                    }
                }

                work.Enqueue(CopyOne);
                return result;
            }

            // Only readable, non-indexed properties with a public setter and no JsonIgnore are
            // rewritten below; anything else keeps the shallow clone's value.
            var clone = Memberwise.Invoke(value, null)!;
            seen[value] = clone;

            // The per-type member reflection is memoised.
            foreach (var p in Properties.GetOrAdd(type, static t => t
                         .GetProperties()
                         .Where(p => p.CanRead
                             && p.SetMethod?.IsPublic == true
                             && p.GetIndexParameters().Length == 0
                             && p.GetCustomAttribute<JsonIgnoreAttribute>() is null)
                         .ToArray()))
            {
                // Each value is read when its step runs, not now, so a change the caller makes to
                // the source between slices can show up in the copy. With omitGeometry, a property
                // named ImportedGeometry on any type is set to null and its value is never walked.
                work.Enqueue(() => p.SetValue(clone,
                    omitGeometry && p.Name == nameof(SpatialSurface.ImportedGeometry)
                        ? null
                        : Node(p.GetValue(value))));
            }

            return clone;
        }

        var result = (T)Node(source)!;
        var slice = Stopwatch.StartNew();

        while (work.TryDequeue(out var step))
        {
            // Checked before every step, so a cancelled copy throws between steps and the partly
            // filled copy is dropped.
            cancellation.ThrowIfCancellationRequested();
            step();

            // A couple of milliseconds before handing the thread back to the caller.
            if (slice.ElapsedMilliseconds >= 2)
            {
                // Control returns to the caller here; the rest of the walk resumes later on the
                // captured context with a fresh slice.
                await Task.Yield();
                slice.Restart();
            }
        }

        return result;
    }
}
