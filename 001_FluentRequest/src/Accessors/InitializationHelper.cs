/*
 * Declares an internal helper whose constructors and static Initialize method have empty bodies
 * and are marked NoInlining, plus an attribute whose constructor calls Initialize.
 */
using System;
using System.Runtime.CompilerServices;

namespace FluentRequest.Accessors
{
    internal class InitializationHelper
    {
        static bool initialized;
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void Initialize()
        {
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public InitializationHelper()
        {
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        static InitializationHelper()
        {
        }
    }
}

#pragma warning disable 1591, 0169, 1573, 1587, 1570, 1584, 1658

namespace System.Runtime.CompilerServices
{
    /// <summary>
    /// Placed in the System.Runtime.CompilerServices namespace; constructing it calls Initialize,
    /// which does nothing except cause the helper's static constructor to run before the first
    /// call.
    /// </summary>
    public sealed class SuppressIldasmAttribute : Attribute
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public SuppressIldasmAttribute() => FluentRequest.Accessors.InitializationHelper.Initialize();
    }
}
