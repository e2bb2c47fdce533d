/*
 * Recognizes the added spider by its exact runtime type name, swaps in its price name, and reads
 * its private mood, victim, helping and held fields by reflection to pick the special pose with
 * the highest configured bonus. The field lookups are cached in static fields keyed on the last
 * seen type, so a call with a new type rebinds them first. IsVisible tests each renderer's bounds
 * centre against the caller's range and viewport checks plus one occlusion raycast. ReplaceSubject
 * then rewrites the caller's snapshot list for that network id.
 */
using System;
using System.Collections;
using System.Reflection;
using UnityEngine;

namespace Quaroren.LethalSnapRewards
{
    // Reads Hung to Dry's SpiderCocoon.JumpingSpiderAI as a photographable
    // subject with its own price name and special states.
    internal static class HungToDryPhotoCompatibility
    {
        /// <summary>
        /// Compared against GetType().FullName, so only this exact type matches, with no reference
        /// to the other assembly needed.
        /// </summary>
        internal const string JumpingSpiderType = "SpiderCocoon.JumpingSpiderAI";
        internal const string JumpingSpiderPriceName = "Jumping Spider";

        /// <summary>
        /// Cache key for the four field lookups below, which are rebound together whenever a
        /// different enemy type arrives; any of them can be null when the type lacks that field.
        /// </summary>
        private static Type stateType;
        private static FieldInfo moodField;
        private static FieldInfo victimField;
        private static FieldInfo helpingField;
        private static FieldInfo heldField;
        /// <summary>
        /// Separate cache key for the element type of the held list, which binds preyField and
        /// untilField.
        /// </summary>
        private static Type heldType;
        private static FieldInfo preyField;
        private static FieldInfo untilField;

        /// <summary>
        /// Null-safe; a subclass or the same class name in another namespace does not match.
        /// </summary>
        internal static bool IsJumpingSpider(EnemyAI enemy)
        {
            return enemy != null
                && enemy.GetType().FullName == JumpingSpiderType;
        }

        /// <summary>
        /// Any other enemy keeps the name passed in.
        /// </summary>
        internal static string PriceName(EnemyAI enemy, string original)
        {
            return IsJumpingSpider(enemy) ? JumpingSpiderPriceName : original;
        }

        internal static MonsterSpecialState ReadSpecialState(
            EnemyAI enemy,
            RewardSettings settings)
        {
            // Settings are required because Best compares bonuses from them; a dead spider never
            // gets a pose.
            if (!IsJumpingSpider(enemy) || enemy.isEnemyDead
                || settings == null)
            {
                return MonsterSpecialState.None;
            }

            Type type = enemy.GetType();
            if (stateType != type)
            {
                stateType = type;
                BindingFlags found = BindingFlags.Public
                    | BindingFlags.Instance | BindingFlags.NonPublic;
                moodField = type.GetField("mood", found);
                victimField = type.GetField("victim", found);
                helpingField = type.GetField("helping", found);
                heldField = type.GetField("held", found);
            }

            // The mood is matched by its enum member name through ToString, so a missing or
            // non-enum field means no pose at all.
            if (moodField == null || !moodField.FieldType.IsEnum)
            {
                return MonsterSpecialState.None;
            }

            string mood = moodField.GetValue(enemy).ToString();
            GameNetcodeStuff.PlayerControllerB victim =
                victimField == null
                    ? null
                    : victimField.GetValue(enemy)
                        as GameNetcodeStuff.PlayerControllerB;
            // A victim counts only when it exists, is player-controlled, alive, and neither inside
            // the factory nor in the ship room.
            bool playable = victim != null && victim.isPlayerControlled
                && !victim.isPlayerDead && !victim.isInsideFactory
                && !victim.isInHangarShipRoom;

            MonsterSpecialState state = MonsterSpecialState.None;
            // A stunned spider (timer above zero) skips every mood pose, but the carrying check
            // below still runs.
            if (enemy.stunNormalizedTimer <= 0f)
            {
                // Mood holds one name, so at most one of these four branches fires; state is still
                // None here, so this one assigns directly.
                if (mood == "Latch" && playable)
                {
                    state = MonsterSpecialState.HungCocoonLatching;
                }
                if (mood == "Greet" && playable)
                {
                    state = Best(
                        state,
                        MonsterSpecialState.HungCocoonOpening,
                        settings);
                }
                // Unlike the other moods, a pounce needs no valid victim.
                if (mood == "Pounce")
                {
                    state = Best(
                        state,
                        MonsterSpecialState.HungCocoonLipPounce,
                        settings);
                }
                // Requires helping to be a bool field that is currently false; a missing or
                // differently typed field rules this pose out.
                if ((mood == "Tell" || mood == "Air") && playable
                    && helpingField != null
                    && helpingField.FieldType == typeof(bool)
                    && !(bool)helpingField.GetValue(enemy))
                {
                    state = Best(
                        state,
                        MonsterSpecialState.HungCocoonPouncing,
                        settings);
                }
            }

            // The held value is read through the non-generic IList, so any other collection type
            // yields null and is skipped.
            IList held = heldField == null
                ? null
                : heldField.GetValue(enemy) as IList;
            if (held != null)
            {
                foreach (object item in held)
                {
                    if (item == null)
                    {
                        continue;
                    }
                    // The element type is checked on every item, so mixed element types rebind the
                    // two fields each time the type changes.
                    if (heldType != item.GetType())
                    {
                        heldType = item.GetType();
                        BindingFlags found = BindingFlags.Public
                            | BindingFlags.Instance
                            | BindingFlags.NonPublic;
                        preyField = heldType.GetField("Prey", found);
                        untilField = heldType.GetField("Until", found);
                    }

                    // An entry counts while its Prey is a live EnemyAI reference and its Until
                    // time is later than Time.time; the first such entry ends the loop because
                    // further ones give the same state.
                    if (preyField != null && untilField != null
                        && untilField.FieldType == typeof(float)
                        && preyField.GetValue(item) as EnemyAI != null
                        && (float)untilField.GetValue(item) > Time.time)
                    {
                        state = Best(
                            state,
                            MonsterSpecialState.HungCocoonCarrying,
                            settings);
                        break;
                    }
                }
            }

            return state;
        }

        /// <summary>
        /// None always yields second; otherwise second wins only with a strictly larger bonus.
        /// Example: first at 20 and second at 20 keeps first, while second at 30 replaces it.
        /// </summary>
        private static MonsterSpecialState Best(
            MonsterSpecialState first,
            MonsterSpecialState second,
            RewardSettings settings)
        {
            return first == MonsterSpecialState.None
                    || settings.SpecialBonus(second)
                        > settings.SpecialBonus(first)
                ? second
                : first;
        }

        // Visible when any enabled renderer on a rendered layer is in range,
        // in view and not occluded by anything but the subject itself.
        internal static bool IsVisible(
            EnemyAI enemy,
            Camera camera,
            int occlusionMask,
            Func<Vector3, float, bool> inRange,
            Func<Vector3, bool> inViewport)
        {
            // Accepts the added spider or any SandSpiderAI, so the vanilla spider also goes
            // through this test.
            if ((!IsJumpingSpider(enemy) && !(enemy is SandSpiderAI))
                || enemy.isEnemyDead
                || camera == null || inRange == null || inViewport == null)
            {
                return false;
            }

            Vector3 origin = camera.transform.position;
            Renderer[] renderers = enemy.GetComponentsInChildren<Renderer>();
            foreach (Renderer renderer in renderers)
            {
                // Renderers on layers the camera does not draw are skipped; for layer 8 the bit is
                // 1 << 8 = 256, and a culling mask without that bit drops it.
                if (renderer == null || !renderer.enabled
                    || !renderer.gameObject.activeInHierarchy
                    || (camera.cullingMask & (1 << renderer.gameObject.layer))
                        == 0)
                {
                    continue;
                }

                // Only the centre of each renderer's bounds is tested, not the whole box.
                Vector3 point = renderer.bounds.center;
                float distance = Vector3.Distance(origin, point);
                if (!inRange(point, distance) || !inViewport(point))
                {
                    continue;
                }

                RaycastHit hit;
                // No hit within the distance means a clear line; a first hit on the subject or one
                // of its children also counts, and any other first hit blocks just this renderer,
                // so the loop tries the next.
                if (!Physics.Raycast(
                        origin,
                        point - origin,
                        out hit,
                        distance,
                        occlusionMask)
                    || IsTargetHit(hit.transform, enemy.transform))
                {
                    return true;
                }
            }
            return false;
        }

        // Remove every non-player snapshot for the same network object, and
        // add this one only while it is visible.
        internal static void ReplaceSubject(
            IList entities,
            ulong id,
            bool visible,
            bool outside,
            Type entityType,
            FieldInfo idField,
            FieldInfo nameField,
            FieldInfo playerField,
            FieldInfo outsideField,
            string subjectName = JumpingSpiderPriceName)
        {
            // Iterates backwards so RemoveAt does not skip the following entry; player snapshots
            // that share the id are kept, and the casts throw if these fields are not bool and
            // ulong.
            for (int i = entities.Count - 1; i >= 0; i--)
            {
                if (!(bool)playerField.GetValue(entities[i])
                    && (ulong)idField.GetValue(entities[i]) == id)
                {
                    entities.RemoveAt(i);
                }
            }

            // A hidden subject ends with its old snapshots removed, so none lingers from an
            // earlier frame.
            if (!visible)
            {
                return;
            }

            // Activator.CreateInstance(Type) needs a parameterless constructor on entityType.
            object entity = Activator.CreateInstance(entityType);
            idField.SetValue(entity, id);
            nameField.SetValue(entity, subjectName);
            playerField.SetValue(entity, false);
            // The outside flag is optional and written only when the field exists as a bool.
            if (outsideField != null && outsideField.FieldType == typeof(bool))
            {
                outsideField.SetValue(entity, outside);
            }
            entities.Add(entity);
        }

        /// <summary>
        /// Matches a hit on the subject itself or anywhere in its hierarchy.
        /// </summary>
        internal static bool IsTargetHit(Transform hit, Transform subject)
        {
            return hit != null && subject != null
                && (hit == subject || hit.IsChildOf(subject));
        }
    }
}
