/// <summary>
/// 최적화에 사용되는 목적 함수의 기반 클래스입니다.
/// </summary>
public abstract class ObjectiveFunction
{
    double[] parameters;

    /// <summary>
    /// 매개변수의 개수.
    /// </summary>
    public abstract int GetDimension();

    public abstract bool IsDifferentialAvailable();

    /// <summary>
    /// 지정된 매개변수에 대한 함수값.
    /// </summary>
    public abstract double Evaluate(double[] param);

    /// <summary>
    /// 지금까지 구한 가장 좋은 함수값.
    /// </summary>
    public double BestValue = double.MaxValue;

    /// <summary>
    /// 메모리 할당을 수행하고 <see cref="ObjectiveFunction"/> 클래스의
    /// 새 인스턴스 자료를 초기화 합니다.
    /// </summary>
    public ObjectiveFunction()
    {
        SetParameters(new double[GetDimension()]);
    }

    /// <summary>
    /// Allocates a zeroed parameter vector of the given length.
    /// </summary>
    protected ObjectiveFunction(int aDimension)
    {
        SetParameters(new double[aDimension]);
    }

    public double[] GetParameters()
    {
        // Returns the stored array itself, so changes by the caller change the parameters.
        return parameters;
    }

    protected void SetParameters(double[] param)
    {
        parameters = param;
    }
}
