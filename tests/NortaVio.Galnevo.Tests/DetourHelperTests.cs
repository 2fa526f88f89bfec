using System.Runtime.CompilerServices;
using NortaVio.Galnevo.NetDetours;
using Xunit;

namespace NortaVio.Galnevo.Tests
{
    public class DetourHelperTests
    {
        public class Host
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            public string Name(int value) { return "host" + value; }
        }

        private class First
        {
            private string Name(int value) { return value == 1 ? "first" : NameOld(value); }

            [MethodImpl(MethodImplOptions.NoInlining)]
            private string NameOld(int value) { throw new OldCalledException("First.NameOld"); }
        }

        private class Second
        {
            private string Name(int value) { return value == 2 ? "second" : NameOld(value); }

            [MethodImpl(MethodImplOptions.NoInlining)]
            private string NameOld(int value) { throw new OldCalledException("Second.NameOld"); }
        }

        [Fact]
        public void TwoReplacementsOfOneMethodChainAndBothRun()
        {
            new DetourHelper(typeof(Host), typeof(First)).MakeOneDetourMethod("Name");
            new DetourHelper(typeof(Host), typeof(Second)).MakeOneDetourMethod("Name");
            new DetourHelper(typeof(Host), typeof(Second)).MakeOneDetourMethod("Name");
            var host = new Host();
            Assert.Equal("first", host.Name(1));
            Assert.Equal("second", host.Name(2));
            Assert.Equal("host3", host.Name(3));
        }

        [Fact]
        public void MissingOriginalMethodThrowsSourceFunctionNotFound()
        {
            var ex = Assert.Throws<SourceFunctionNotFoundException>(
                () => new DetourHelper(typeof(object), typeof(First)).MakeOneDetourMethod("Name"));
            Assert.Contains("System.Object.Name", ex.Message);
        }
    }
}
