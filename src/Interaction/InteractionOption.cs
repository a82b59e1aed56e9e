/*
 * Wraps one interactable target together with the values used to rank it. Prompt, mode, channel,
 * priority and entity id are read from the target once, in the constructor, so CompareTo works
 * only on stored fields and gives candidates a total ordering for sorting.
 */
using System;
using UnityEngine;

namespace Interaction
    {
        // One interactable candidate; ordered by priority (highest first), then distance,
        // then entity id so the ordering is stable.
        public readonly struct InteractionOption: IComparable<InteractionOption>
            {
                public InteractionOption(NetworkInteraction target, float distance = 0f, Vector3 hitPoint = default,
                    ushort subTargetId = 0, Vector3 localHitPoint = default)
                    {
                        Target = target;
                        // When the target tests false, each field falls back instead. Priority
                        // becomes int.MinValue and EntityIdValue becomes ulong.MaxValue, so such
                        // an option sorts behind any target of higher priority and loses every
                        // distance tie.
                        Prompt = target ? target.Prompt : string.Empty;
                        Mode = target ? target.Mode : InteractionMode.Instant;
                        Channel = target ? target.Channel : InteractionChannel.Secondary;
                        Priority = target ? target.Priority : int.MinValue;
                        Distance = distance;
                        HitPoint = hitPoint;
                        SubTargetId = subTargetId;
                        LocalHitPoint = localHitPoint;
                        EntityIdValue = target ? EntityId.ToULong(target.GetEntityId()) : ulong.MaxValue;
                    }

                public NetworkInteraction Target { get; }
                public string Prompt { get; }
                public InteractionMode Mode { get; }
                public InteractionChannel Channel { get; }
                public int Priority { get; }
                public float Distance { get; }
                public Vector3 HitPoint { get; }
                public ushort SubTargetId { get; }
                public Vector3 LocalHitPoint { get; }
                private ulong EntityIdValue { get; }

                public int CompareTo(InteractionOption other)
                    {
                        // The operands are swapped to get descending order. For priorities 5 and
                        // 2, 2.CompareTo(5) = -1, which puts the priority-5 option first.
                        int byPriority = other.Priority.CompareTo(Priority);
                        if (byPriority != 0)
                            return byPriority;
                        int byDistance = Distance.CompareTo(other.Distance);
                        // Nearer options come first. Only exactly equal distances fall through to
                        // the entity id, and the smaller id wins.
                        if (byDistance == 0)
                            return EntityIdValue.CompareTo(other.EntityIdValue);
                        return byDistance;
                    }
            }
    }
