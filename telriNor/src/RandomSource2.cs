/*
 * Wraps one System.Random to give fractions in [0, 1), indices 0 to maxValue - 1 for positive
 * maxValue, and values in (-mul, mul] for positive mul.
 */
using System;

public sealed class RandomSource2 {
    private Random rand;

    public RandomSource2() {
        rand = new Random();
    }

    public double NextFraction() {
        return rand.NextDouble();
    }

    public int NextIndex(int maxValue) {
        return (int)(rand.NextDouble() * maxValue);
    }

    public double NextSymmetric(double mul) {
        return mul * (1.0 - 2.0 * rand.NextDouble());
    }
}
