/*
 * Checks ReaderWriterLockSet and the framework's array pools. Read locks on one key are shared, a
 * write lock on that key waits until every read lock is disposed, and a write lock on another key
 * is granted at once. Each pool is expected to hand a returned array out again on the next rent of
 * the same size.
 */
using System.Buffers;
using System.Threading.Tasks;
using SiteRemoteNG.Framework.Buffers;
using SiteRemoteNG.Framework.Concurrency;
using Xunit;

namespace Dralevio.Tests.Framework
{
    public class ConcurrencyAndPoolTests
    {
        [Fact]
        public async Task LockSetSharesReadersAndMakesWritersWaitPerKey()
        {
            using (var locks = new ReaderWriterLockSet<string>())
            {
                var read1 = await locks.AquireReadLockAsync("a");
                var read2 = await locks.AquireReadLockAsync("a");
                var write = locks.AquireWriteLockAsync("a");
                var otherKey = await locks.AquireWriteLockAsync("b");
                await Task.Delay(50);
                Assert.False(write.IsCompleted);

                read1.Dispose();
                Assert.False(write.IsCompleted);
                read2.Dispose();
                (await DataSourceTests.Within(write)).Dispose();
                otherKey.Dispose();
            }
        }

        [Fact]
        public void ArrayPoolsRentAndReuse()
        {
            var unbuffered = UnbufferedArrayPool<byte>.Default;
            Assert.Same(unbuffered.Rent(0), unbuffered.Rent(0));
            Assert.Equal(10, unbuffered.Rent(10).Length);

            var padded = new ArrayPoolWrapper100Kx250<byte>();
            var array = padded.Rent(1000);
            // A request for 1000 must give at least 1200, so this pool pads what it is asked for.
            Assert.True(array.Length >= 1200);
            padded.Return(array);
            Assert.Same(array, padded.Rent(1000));

            var wrapper = new ArrayPoolWrapper<byte>(ArrayPool<byte>.Create());
            array = wrapper.Rent(100);
            Assert.True(array.Length >= 100);
            wrapper.Return(array);
            Assert.Same(array, wrapper.Rent(100));
        }
    }
}
