/*
 * Tests the seeded pseudo-random generator on HardwareIdentifier instances. Equal seeds must
 * replay equal sequences, a different seed must not, and the scaled and range helpers must keep to
 * their bounds. Each test builds new instances through Seeded, so no generator state carries over
 * from one test to another.
 */
using System;
using Licensing;
using Xunit;

namespace App.Tests
{
    public class RandomTests
    {
        /// <summary>
        /// SeedRandom runs before any draw. Each call makes its own instance, so two generators
        /// with one seed can be compared side by side.
        /// </summary>
        private static HardwareIdentifier Seeded(int seed)
        {
            HardwareIdentifier random = new HardwareIdentifier();
            random.SeedRandom(seed);
            return random;
        }

        [Fact]
        public void TheSameSeedReplaysTheSameSequence()
        {
            HardwareIdentifier first = Seeded(42), second = Seeded(42), other = Seeded(43);
            int[] a = new int[20], b = new int[20], c = new int[20];
            for (int i = 0; i < 20; i++)
            {
                a[i] = first.NextRandom();
                b[i] = second.NextRandom();
                c[i] = other.NextRandom();
            }
            Assert.Equal(a, b);
            Assert.NotEqual(a, c);
        }

        [Fact]
        public void NextRandomScaledStaysBelowItsBoundAndANegativeBoundConsumesNoDraw()
        {
            HardwareIdentifier random = Seeded(7), twin = Seeded(7);
            for (int i = 0; i < 1000; i++) Assert.InRange(random.NextRandomScaled(10), 0, 9);
            Assert.Equal(0, random.NextRandomScaled(0));

            Assert.ThrowsAny<Exception>(() => twin.NextRandomScaled(-1));
            // twin threw on -1 and drew nothing, so its next draw must equal the first draw of a
            // new generator seeded with 7. If the failed call had used up a value, the two would
            // differ.
            Assert.Equal(Seeded(7).NextRandomScaled(1000), twin.NextRandomScaled(1000));
        }

        [Fact]
        public void NextRandomRangeStaysInRangeAlsoPastIntMaxValue()
        {
            HardwareIdentifier random = Seeded(11);
            int highest = int.MinValue;
            for (int i = 0; i < 1000; i++)
            {
                Assert.InRange(random.NextRandomRange(-5, 5), -5, 5);
                // This span is 4000000000 wide, more than int.MaxValue, so it tests that a wide
                // range is neither cut short nor wrapped.
                int wide = random.NextRandomRange(-2000000000, 2000000000);
                Assert.InRange(wide, -2000000000, 2000000000);
                highest = Math.Max(highest, wide);
            }
            // The upper half of a span past int.MaxValue is reached too.
            Assert.True(highest > 1000000000, highest.ToString());
            // A lower bound above the upper bound must be refused.
            Assert.ThrowsAny<Exception>(() => random.NextRandomRange(5, 4));
        }
    }
}
