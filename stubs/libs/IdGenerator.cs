// Stand-in for the GZ.IdGenerator library, which NuGet doesn't serve here: 64-bit ids made of the
// milliseconds since 2020, the worker id (10 bits) and a sequence (12 bits). Each generator that
// SetIdGenerator installs keeps its own last time and sequence.
namespace GZ.IdGenerator
{
    public class IdGeneratorOptions
    {
        public IdGeneratorOptions(ushort workerId)
        {
            WorkerId = workerId;
        }

        public ushort WorkerId { get; set; }
    }

    public static class YitIdHelper
    {
        private static Generator generator = new Generator(new IdGeneratorOptions(0));

        public static void SetIdGenerator(IdGeneratorOptions idGeneratorOptions)
        {
            generator = new Generator(idGeneratorOptions);
        }

        public static long NextId()
        {
            return generator.NextId();
        }

        private class Generator
        {
            private readonly IdGeneratorOptions options;
            private long lastTime;
            private long sequence;

            public Generator(IdGeneratorOptions options)
            {
                this.options = options;
            }

            public long NextId()
            {
                lock (this)
                {
                    var time = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - 1577836800000;
                    if (time > lastTime)
                    {
                        lastTime = time;
                        sequence = 0;
                    }
                    else if (++sequence > 4095)
                    {
                        lastTime++;
                        sequence = 0;
                    }
                    return (lastTime << 22) | ((long)(options.WorkerId & 1023) << 12) | sequence;
                }
            }
        }
    }
}
