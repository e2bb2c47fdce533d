/*
 * Builds two reflection readers for the optional spider assembly's Trapdoor and Ceiling states and
 * answers whether a Sand Spider is waiting in ambush in either one. Configure must run first: it
 * sets Enabled and constructs both readers, and until then IsAmbushing returns false and
 * WaitingState falls back to the vanilla wall-waiting flag. Each reader checks method signatures
 * and field types once in its constructor and exposes the result as Ready; Waiting turns any
 * reflection failure into false.
 */
using System;
using System.Reflection;

namespace Quaroren.LethalSnapRewards
{
    // Reads Trapdoor and Ceiling ambush state from the optional Hung to Dry
    // assembly by reflection. A Sand Spider counts as ambushing only while
    // owned, alive, unstunned and in behaviour state 0.
    internal static class HungToDryAmbushCompatibility
    {
        /// <summary>
        /// One reader per ambush owner type: it binds the static methods Get(SandSpiderAI, bool)
        /// and Applies(SandSpiderAI) plus the fields M, HasNode, a roaming flag and an optional
        /// skip flag on a nested state type.
        /// </summary>
        private sealed class StateReader
        {
            private readonly MethodInfo get;
            private readonly MethodInfo applies;
            private readonly FieldInfo mode;
            private readonly FieldInfo hasNode;
            private readonly FieldInfo roamer;
            private readonly FieldInfo skip;

            internal readonly bool Ready;

            internal StateReader(
                Assembly assembly, string name, string nested,
                string roaming, string skipName)
            {
                // A null assembly or missing owner or nested type leaves every member null and
                // Ready false.
                if (assembly == null)
                {
                    return;
                }
                Type owner = assembly.GetType(name);
                Type state = owner == null ? null
                    : owner.GetNestedType(
                        nested,
                        BindingFlags.Public
                        | BindingFlags.NonPublic
                        | BindingFlags.Static
                        | BindingFlags.Instance);
                if (state == null)
                {
                    return;
                }

                // Binds only an overload with exactly these parameter types.
                get = owner.GetMethod(
                    "Get",
                    BindingFlags.Public
                    | BindingFlags.NonPublic
                    | BindingFlags.Static
                    | BindingFlags.Instance,
                    null,
                    new Type[] { typeof(SandSpiderAI), typeof(bool) },
                    null);
                applies = owner.GetMethod(
                    "Applies",
                    BindingFlags.Public
                    | BindingFlags.NonPublic
                    | BindingFlags.Static
                    | BindingFlags.Instance,
                    null,
                    new Type[] { typeof(SandSpiderAI) },
                    null);
                BindingFlags field = BindingFlags.Public
                    | BindingFlags.Instance
                    | BindingFlags.NonPublic
                    | BindingFlags.Static;
                mode = state.GetField("M", field);
                hasNode = state.GetField("HasNode", field);
                roamer = state.GetField(roaming, field);
                skip = skipName == null ? null
                    : state.GetField(skipName, field);
                // Ready requires every piece with its expected type, and the mode enum must define
                // a Waiting member; a null skipName means no skip field is required.
                Ready = get != null && get.IsStatic
                    && get.ReturnType == state
                    && applies != null && applies.IsStatic
                    && applies.ReturnType == typeof(bool)
                    && mode != null && mode.FieldType.IsEnum
                    && Enum.IsDefined(mode.FieldType, "Waiting")
                    && hasNode != null
                    && hasNode.FieldType == typeof(bool)
                    && roamer != null
                    && roamer.FieldType == typeof(bool)
                    && (skipName == null || (skip != null
                        && skip.FieldType == typeof(bool)));
            }

            internal bool Waiting(SandSpiderAI spider)
            {
                if (!Ready)
                {
                    return false;
                }
                try
                {
                    // Applies is checked before Get, and Get is always called with false as its
                    // second argument.
                    if (!(bool)applies.Invoke(null, new object[] { spider }))
                    {
                        return false;
                    }
                    object state = get.Invoke(
                        null, new object[] { spider, false });
                    // Waiting means mode named Waiting, a node present, not roaming, and the skip
                    // flag absent or false.
                    return state != null
                        && mode.GetValue(state).ToString() == "Waiting"
                        && (bool)hasNode.GetValue(state)
                        && !(bool)roamer.GetValue(state)
                        && (skip == null || !(bool)skip.GetValue(state));
                }
                catch (Exception)
                {
                    // Exceptions from the invoked methods arrive wrapped by reflection and, like
                    // cast failures, just mean not waiting.
                    return false;
                }
            }
        }

        private static StateReader trapdoor;
        private static StateReader ceiling;

        internal static bool Enabled { get; private set; }

        // Returns true only with both Trapdoor and Ceiling available,
        // so callers can log one explicit unsupported-contract diagnostic.
        internal static bool Configure(Assembly assembly)
        {
            // Enabled depends only on the assembly being present, so with the assembly loaded but
            // neither reader Ready, the vanilla fallback is off and WaitingState returns None.
            Enabled = assembly != null;
            // Trapdoor has no skip flag, while the ceiling reader requires a Skip field.
            trapdoor = new StateReader(
                assembly, "SpiderCocoon.Trapdoor",
                "TD", "Roamer", null);
            ceiling = new StateReader(
                assembly, "SpiderCocoon.Ceiling",
                "CS", "Roam", "Skip");
            return Enabled && trapdoor.Ready && ceiling.Ready;
        }

        /// <summary>
        /// Without the assembly the vanilla flag maps to SandSpiderWaiting; with it, the vanilla
        /// flag is ignored and only the readers decide.
        /// </summary>
        internal static MonsterSpecialState WaitingState(
            SandSpiderAI spider, bool vanillaWallWaiting)
        {
            if (!Enabled)
            {
                return vanillaWallWaiting
                    ? MonsterSpecialState.SandSpiderWaiting
                    : MonsterSpecialState.None;
            }
            return IsAmbushing(spider)
                ? MonsterSpecialState.SandSpiderAmbushWaiting
                : MonsterSpecialState.None;
        }

        internal static bool IsAmbushing(SandSpiderAI spider)
        {
            // Only the owning instance in behaviour state 0 can report ambushing; the trapdoor
            // reader is asked first and the ceiling reader only when that returns false.
            return Enabled && spider != null && spider.IsOwner
                && !spider.isEnemyDead && spider.stunNormalizedTimer <= 0f
                && spider.currentBehaviourStateIndex == 0
                && ((trapdoor != null && trapdoor.Waiting(spider))
                    || (ceiling != null && ceiling.Waiting(spider)));
        }
    }
}
