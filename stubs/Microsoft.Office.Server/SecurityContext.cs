// Stand-in for the server's common assembly (not the real host): only RevertToSelf, which NortaVio.Galnevo.InfoPath.Server calls
// by reflection to sign under the process identity; here the thread's principal becomes the
// process account until the returned context is disposed.
using System;
using System.Security.Principal;
using System.Threading;

namespace Microsoft.Office.Server.Security
{
    public static class SecurityContext
    {
        public static IDisposable RevertToSelf()
        {
            return new Context();
        }

        private sealed class Context : IDisposable
        {
            private readonly IPrincipal saved_ = Thread.CurrentPrincipal;

            internal Context()
            {
                Thread.CurrentPrincipal = new GenericPrincipal(new GenericIdentity(Environment.UserName), new string[0]);
            }

            public void Dispose()
            {
                Thread.CurrentPrincipal = saved_;
            }
        }
    }
}
