/// <summary>
/// Minimizes a problem's objective by differential evolution, running one generation per Solve
/// call. The first call fills the population with values from NextSymmetric(range) and scores them.
/// Each later call builds one trial per member from six distinct other members through the
/// SurfaceGenerator, scores all trials in a single Evaluate call, and keeps a trial only if it
/// scores no worse than its member. The current and next populations live in two buffers that swap
/// every generation. After each call the best vector found is copied into the problem's parameters.
/// </summary>
public sealed class DifferentialEvolutionSolver
{
    private SurfaceGenerator Optimizer;
    public OptimizationProblem problem;
    private int _nIteration;
    private int _evaluationCount;
    private int _parameterCount;
    /// <summary>
    /// Taken from the problem's sample count. The buffers below hold at most 1500 members of 100
    /// parameters each.
    /// </summary>
    public int populationSize;
    /// <summary>
    /// Current population. _arhsChld receives the next generation, and the two are swapped after
    /// every generation.
    /// </summary>
    private double[][] _arhsPop;
    private double[][] _arhsChld;
    private int _bestIndex;
    private RandomSource2 _rand = new RandomSource2();
    private double _minFVal = double.MaxValue; // minimum f value found
    public double crossoverRate = 0.8;
    public double mutationFactor = 0.9;
    public double range = 1.0;
    private double[][] _nPop = new double[1500][];
    private double[] _bestSolution = new double[100];
    /// <summary>
    /// Holds a copy of the best vector, which is handed to Optimizer.Generate with every trial.
    /// </summary>
    private double[] _tmp = new double[100];
    /// <summary>
    /// Score of each current member, indexed like _arhsPop. Trials are compared against it.
    /// </summary>
    private double[] _scores = new double[1500];
    private double[][] _child = new double[1500][];
    private double[][] _pop = new double[1500][];
    /// <summary>
    /// Its first six slots are set to references to population rows, not copies, before each
    /// Generate call.
    /// </summary>
    private double[][] _randVectors = new double[10][];
    private int[] _randNumTab = new int[10];

    public DifferentialEvolutionSolver(OptimizationProblem objective, SurfaceGenerator optilizer)
    {
        problem = objective;
        populationSize = problem.GetSampleCount();
        Optimizer = optilizer;
        Optimizer.SetSource(_rand);

        for (int i = 0; i < _child.Length; ++i)
            _child[i] = new double[100];
        for (int i = 0; i < _pop.Length; ++i)
            _pop[i] = new double[100];
        for (int i = 0; i < _randVectors.Length; ++i)
            _randVectors[i] = new double[100];
        for (int i = 0; i < 1500; ++i)
            _nPop[i] = new double[100];
    }

    private void Copy(double[] to, double[] from)
    {
        // Only the first _parameterCount values are copied. _parameterCount is refreshed from the problem at the start of
        // every run.
        System.Array.Copy(from, to, _parameterCount);
    }

    private double OneRun(OptimizationProblem tOb)
    {
        _parameterCount = tOb.GetParameterCount();

        // The count is zero only before the first run. That first run seeds the population, and
        // every later run evolves it.
        if (_evaluationCount > 0)
        {
            for (int j = 0; j < populationSize; j++)
            {
                // The trial starts as a copy of member j. Generate receives it as the vector to
                // fill, together with the best vector and the six donors.
                Copy(_nPop[j], _arhsPop[j]);
                // Each do-while draws until the index differs from j and from every earlier pick.
                // This needs populationSize of at least 7, or a loop can never end.
                do
                    _randNumTab[0] = _rand.NextIndex(populationSize);
                while (_randNumTab[0] == j);
                do
                    _randNumTab[1] = _rand.NextIndex(populationSize);
                while (_randNumTab[1] == j || _randNumTab[1] == _randNumTab[0]);
                do
                    _randNumTab[2] = _rand.NextIndex(populationSize);
                while (_randNumTab[2] == j || _randNumTab[2] == _randNumTab[1] || _randNumTab[2] == _randNumTab[0]);
                do
                    _randNumTab[3] = _rand.NextIndex(populationSize);
                while (_randNumTab[3] == j || _randNumTab[3] == _randNumTab[2] || _randNumTab[3] == _randNumTab[1] || _randNumTab[3] == _randNumTab[0]);
                do
                    _randNumTab[4] = _rand.NextIndex(populationSize);
                while (_randNumTab[4] == j || _randNumTab[4] == _randNumTab[3] || _randNumTab[4] == _randNumTab[2] || _randNumTab[4] == _randNumTab[1] || _randNumTab[4] == _randNumTab[0]);
                do
                    _randNumTab[5] = _rand.NextIndex(populationSize);
                while (_randNumTab[5] == j || _randNumTab[5] == _randNumTab[4] || _randNumTab[5] == _randNumTab[3] || _randNumTab[5] == _randNumTab[2] || _randNumTab[5] == _randNumTab[1] || _randNumTab[5] == _randNumTab[0]);
                for (int i = 0; i < 6; i++)
                    _randVectors[i] = _arhsPop[_randNumTab[i]];

                Optimizer.Generate(mutationFactor, crossoverRate, _parameterCount, _nPop[j], _tmp, _randVectors);
            }

            // All 1500 trial rows are passed in, but only the first populationSize scores are
            // read.
            double[] f = tOb.Evaluate(this, _nPop);

            for (int i = 0; i < populationSize; i++)
            {
                _evaluationCount++;

                // Ties go to the trial. For example, if member 3 scores 2.0 and its trial also
                // scores 2.0, the trial replaces it.
                if (f[i] <= _scores[i])
                {
                    Copy(_arhsChld[i], _nPop[i]);
                    _scores[i] = f[i];
                    // The global best changes only on a strict improvement, so an equal score
                    // found later keeps the earlier best.
                    if (f[i] < _minFVal)
                    {
                        _minFVal = f[i];
                        Copy(_bestSolution, _nPop[i]);
                        _bestIndex = i;
                    }
                }
                else
                {
                    Copy(_arhsChld[i], _arhsPop[i]);
                }
            }

            // Refreshes the best-vector copy used by the next generation's Generate calls.
            Copy(_tmp, _bestSolution);

            // Swapping references reuses both buffers without allocating. The rejected rows in the
            // old population are overwritten next generation.
            double[][] temp = _arhsPop;

            _arhsPop = _arhsChld;
            _arhsChld = temp;
            _nIteration++;
        }
        else
        {
            int i;

            for (i = 0; i < populationSize; i++)
            {
                int j;

                for (j = 0; j < _parameterCount; j++)
                {
                    _child[i][j] = _rand.NextSymmetric(range);
                }

                _evaluationCount++;
            }

            double[] f = tOb.Evaluate(this, _child);

            // _scores holds each member's current score, and later trials are compared against it.
            System.Array.Copy(f, _scores, f.Length);

            // Scans for the lowest initial score. On a tie the earliest index wins, since the
            // comparison is strict.
            _minFVal = _scores[0];
            _bestIndex = 0;

            for (i = 0; i < populationSize; i++)
            {
                double d = _scores[i];

                if (d < _minFVal)
                {
                    _minFVal = d;
                    _bestIndex = i;
                }
            }

            Copy(_bestSolution, _child[_bestIndex]);
            Copy(_tmp, _bestSolution);
            // The seeded rows become the current population, and _pop serves as the first spare
            // buffer.
            _arhsPop = _child;
            _arhsChld = _pop;
        }

        // The best vector so far is written into the problem's own parameter array, _parameterCount values
        // long.
        Copy(tOb.GetParameters(), _bestSolution);
        return _minFVal;
    }

    public bool Solve()
    {
        // Each call runs exactly one generation. The return value is the problem's IsMaximizing
        // flag, not a sign of improvement.
        OneRun(problem);
        problem.BestValue = _minFVal;

        return problem.IsMaximizing();
    }

    public int GetGenerationCount()
    {
        return _nIteration;
    }

    public int GetEvaluationCount()
    {
        return _evaluationCount;
    }

    public double GetBestValue()
    {
        return _minFVal;
    }

    public double[] GetBestSolution()
    {
        return _bestSolution;
    }
}
