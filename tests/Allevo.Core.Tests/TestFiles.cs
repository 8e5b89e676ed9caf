using System;
using System.IO;
using Xunit;

// Log, L and the license environment are process-wide, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Allevo.Core.Tests
{
    /// <summary>A fresh temporary folder per test class instance, removed afterwards.</summary>
    public abstract class TestFiles : IDisposable
    {
        protected readonly string Dir = Path.Combine(Path.GetTempPath(), "allevo-tests-" + Guid.NewGuid().ToString("N"));

        protected TestFiles() { Directory.CreateDirectory(Dir); }

        protected string PathOf(string name) => Path.Combine(Dir, name);

        public virtual void Dispose()
        {
            try { Directory.Delete(Dir, true); } catch (IOException) { }
        }
    }
}
