using System;

namespace Crossplatform.SSL
{
    public static class PlatformHelper
    {
        /// <summary>
        /// Gets whether the code is currently running on Mono or on .Net Framework.
        /// </summary>
        /// <returns>True if and only if the code is running on Mono.</returns>
        public static bool IsRunningOnMono()
        {
            // NOTE: No matter how many times this is normally called,
            // since it is executed only once per process
            // it's more than efficient
            return IsRunningOnMonoValue.Value;
        }
        static readonly Lazy<bool> IsRunningOnMonoValue = new Lazy<bool>(
            delegate
            {
                // Type.GetType returns null instead of throwing when the name is not found, and
                // this type is only present under Mono.
                return Type.GetType("Mono.Runtime") != null;
            });
    }
}
