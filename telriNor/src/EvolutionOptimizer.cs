/// <summary>
/// Minimizes an ObjectiveFunction with a population-based search that advances once per Optimize
/// call. The first call, while Evaluations is zero, fills PopulationSize random vectors in
/// ModelIni, scores them and takes the lowest as best. Each later call runs InnerLoops generations:
/// every member gets a trial built by SurfaceGenerator.Generate from six other distinct members and
/// the generation-start best, and the trial replaces the member when it scores no worse. ModelCur
/// and ModelOtr alternate between two preallocated populations, and every call ends by copying
/// BestVector into the function's parameter array.
/// </summary>
public sealed class EvolutionOptimizer
{
    public long Iterations;
    public SurfaceGenerator model;
    public ObjectiveFunction problem;
    public int Generations;
    public int Evaluations;
    public int Dimensions;
    public int PopulationSize;

    public RandomSource2 random = new RandomSource2();
    public double BestFitness = double.MaxValue;

    public double CrossoverRate = 0.8;
    public double ScaleFactor = 0.9;
    public double InitialSpread = 1.0;

    public int InnerLoops = 1;
    /// <summary>
    /// Vector buffers hold 17 values and population tables 1500 rows, so Dimensions can be at most
    /// 17; DoCopy moves only the first Dimensions entries.
    /// </summary>
    private double[] Trial = new double[17];
    public double[] BestVector = new double[17];
    private double[] GenerationBest = new double[17];
    private double[] Fitness = new double[1500];

    private double[][] ModelIni = new double[1500][];
    private double[][] ModelPts = new double[1500][];
    private double[][] ModelPool = new double[10][];
    private double[][] ModelCur;
    private double[][] ModelOtr;

    private int[] PoolIndex = new int[10];

    private int _scanIndex;
    private int _donorCount;
    private int _bestIndex;

    public EvolutionOptimizer(ObjectiveFunction problem, SurfaceGenerator model)
    {
        this.problem = problem;
        // There are ten members per dimension, so a 3-dimensional problem gets 30.
        PopulationSize = this.problem.GetDimension() * 10;
        this.model = model;
        this.model.SetSource(random);
        for (int m = 0; m < ModelIni.Length; m++)
        {
            ModelIni[m] = new double[17];
        }
        for (int j = 0; j < ModelPts.Length; j++)
        {
            ModelPts[j] = new double[17];
        }
        for (int k = 0; k < ModelPool.Length; k++)
        {
            ModelPool[k] = new double[17];
        }
    }

    /// <summary>
    /// Copies a into b, destination first, over Dimensions entries, so Dimensions must be set
    /// before any copy; Optimize sets it first.
    /// </summary>
    private void DoCopy(double[] b, double[] a)
    {
        for (int c = 0; c < Dimensions; c++)
        {
            b[c] = a[c];
        }
    }

    public double Optimize(ObjectiveFunction function)
    {
        Dimensions = function.GetDimension();
        // When Evaluations is zero, the initialization branch runs, so the first call only scores
        // the starting population and runs no generation.
        if (Evaluations > 0)
        {
            int m = InnerLoops;
            while (m-- > 0)
            {
                for (int i = 0; i < PopulationSize; i++)
                {
                    DoCopy(Trial, ModelCur[i]);
                    // Six donor indices are drawn, each redrawn until it differs from i and from
                    // every earlier pick, so the population needs at least seven members for these
                    // loops to finish.
                    do
                    {
                        PoolIndex[0] = random.NextIndex(PopulationSize);
                    }
                    while (PoolIndex[0] == i);
                    do
                    {
                        PoolIndex[1] = random.NextIndex(PopulationSize);
                    }
                    while (PoolIndex[1] == i || PoolIndex[1] == PoolIndex[0]);
                    do
                    {
                        PoolIndex[2] = random.NextIndex(PopulationSize);
                    }
                    while (PoolIndex[2] == i || PoolIndex[2] == PoolIndex[1] || PoolIndex[2] == PoolIndex[0]);
                    do
                    {
                        PoolIndex[3] = random.NextIndex(PopulationSize);
                    }
                    while (PoolIndex[3] == i || PoolIndex[3] == PoolIndex[2] || PoolIndex[3] == PoolIndex[1] || PoolIndex[3] == PoolIndex[0]);
                    do
                    {
                        PoolIndex[4] = random.NextIndex(PopulationSize);
                    }
                    while (PoolIndex[4] == i || PoolIndex[4] == PoolIndex[3] || PoolIndex[4] == PoolIndex[2] || PoolIndex[4] == PoolIndex[1] || PoolIndex[4] == PoolIndex[0]);
                    do
                    {
                        PoolIndex[5] = random.NextIndex(PopulationSize);
                    }
                    while (PoolIndex[5] == i || PoolIndex[5] == PoolIndex[4] || PoolIndex[5] == PoolIndex[3] || PoolIndex[5] == PoolIndex[2] || PoolIndex[5] == PoolIndex[1] || PoolIndex[5] == PoolIndex[0]);

                    _donorCount = 0;
                    while (_donorCount < 6)
                    {
                        // The ModelPool slots are pointed at the donor rows of ModelCur, replacing
                        // the arrays allocated in the constructor. Generate therefore receives the
                        // live rows, and only slots 0 to 5 are set.
                        ModelPool[_donorCount] = ModelCur[PoolIndex[_donorCount]];
                        _donorCount++;
                    }

                    // The trial starts as a copy of member i. GenerationBest holds the best vector as of
                    // the start of this generation, because it is only refreshed after the whole
                    // population is processed.
                    model.Generate(ScaleFactor, CrossoverRate, Dimensions, Trial, GenerationBest, ModelPool);

                    double s = function.Evaluate(Trial);
                    ++Evaluations;
                    // A trial with equal fitness is still accepted. Both branches write
                    // ModelOtr[i], so every row of the next population is filled before the swap;
                    // only a strict improvement moves the global best.
                    if (s <= Fitness[i])
                    {
                        DoCopy(ModelOtr[i], Trial);
                        Fitness[i] = s;
                        if (s < BestFitness)
                        {
                            BestFitness = s;
                            DoCopy(BestVector, Trial);
                            _bestIndex = i;
                        }
                    }
                    else
                    {
                        DoCopy(ModelOtr[i], ModelCur[i]);
                    }
                }

                DoCopy(GenerationBest, BestVector);
                // Swapping the row tables makes the accepted vectors current and reuses the old
                // rows as the next write target, without allocating.
                double[][] work = ModelCur;
                ModelCur = ModelOtr;
                ModelOtr = work;
                Generations++;
            }
        }
        else
        {
            for (int i = 0; i < PopulationSize; i++)
            {
                double[] ptsEval = ModelIni[i];
                for (int j = 0; j < Dimensions; j++)
                {
                    ptsEval[j] = random.NextSymmetric(InitialSpread);
                }
                Fitness[i] = function.Evaluate(ptsEval);
                Evaluations++;
            }
            // A linear scan for the lowest initial fitness; starting from member 0 means ties keep
            // the earliest member.
            BestFitness = Fitness[0];
            _bestIndex = 0;
            _scanIndex = 0;
            while (_scanIndex < PopulationSize)
            {
                double m = Fitness[_scanIndex];
                if (m < BestFitness)
                {
                    BestFitness = m;
                    _bestIndex = _scanIndex;
                }
                _scanIndex++;
            }

            DoCopy(BestVector, ModelIni[_bestIndex]);
            DoCopy(GenerationBest, BestVector);
            // ModelIni becomes the first current population and ModelPts the first write target;
            // later swaps alternate between these two tables.
            ModelCur = ModelIni;
            ModelOtr = ModelPts;
        }
        // The function's parameter array receives the best vector, so it must hold at least
        // Dimensions values.
        DoCopy(function.GetParameters(), BestVector);
        return BestFitness;
    }

    public bool Step()
    {
        // Runs one Optimize call on the stored problem and then updates BestValue; the return
        // value is whatever IsDifferentialAvailable reports.
        Optimize(problem);
        problem.BestValue = BestFitness;
        return problem.IsDifferentialAvailable();
    }

    public int GetGenerationCount()
    {
        return Generations;
    }

    public int GetEvaluationCount()
    {
        return Evaluations;
    }

    public double GetBestFitness()
    {
        return BestFitness;
    }

    public double[] GetBestVector()
    {
        return BestVector;
    }

    public void SetInitialVector(double[] a, int count)
    {
        for (int i = 0; i < count; i++)
        {
            Trial[i] = a[i];
        }
    }
}
