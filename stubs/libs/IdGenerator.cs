// Stand-in for the GZ.IdGenerator library, which NuGet doesn't serve here: 64-bit ids made of the
// milliseconds since 2020, the worker id (10 bits) and a sequence (12 bits). The last time and
// sequence are kept across generators, so ids stay unique and growing when one is set before each draw.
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
        private static readonly object gate = new object();
        private static IdGeneratorOptions options = new IdGeneratorOptions(0);
        private static long lastTime;
        private static long sequence;

        public static void SetIdGenerator(IdGeneratorOptions idGeneratorOptions)
        {
            options = idGeneratorOptions;
        }

        public static long NextId()
        {
            lock (gate)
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
