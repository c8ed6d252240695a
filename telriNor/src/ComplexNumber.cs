using System;

/// <summary>
/// Mutable value type; a double converts implicitly with a zero imaginary part.
/// </summary>
public struct ComplexNumber
{
    public double Real;
    public double Imaginary;

    public ComplexNumber(double real)
    {
        Real = real;
        Imaginary = 0.0;
    }

    public ComplexNumber(double real, double imaginary)
    {
        Real = real;
        Imaginary = imaginary;
    }

    public static implicit operator ComplexNumber(double value)
    {
        return new ComplexNumber(value);
    }

    public static bool operator ==(ComplexNumber lhs, ComplexNumber rhs)
    {
        // Exact comparison; a NaN part makes a value unequal even to itself.
        return (lhs.Real == rhs.Real) && (lhs.Imaginary == rhs.Imaginary);
    }

    public static bool operator !=(ComplexNumber lhs, ComplexNumber rhs)
    {
        return (lhs.Real != rhs.Real) || (lhs.Imaginary != rhs.Imaginary);
    }

    public static ComplexNumber operator +(ComplexNumber value)
    {
        return value;
    }

    public static ComplexNumber operator -(ComplexNumber value)
    {
        return new ComplexNumber(-(value.Real), -(value.Imaginary));
    }

    public static ComplexNumber operator +(ComplexNumber lhs, ComplexNumber rhs)
    {
        return new ComplexNumber(lhs.Real + rhs.Real, lhs.Imaginary + rhs.Imaginary);
    }

    public static ComplexNumber operator -(ComplexNumber lhs, ComplexNumber rhs)
    {
        return new ComplexNumber(lhs.Real - rhs.Real, lhs.Imaginary - rhs.Imaginary);
    }

    public static ComplexNumber operator *(ComplexNumber lhs, ComplexNumber rhs)
    {
        // (a+bi)(c+di) = (ac−bd) + (ad+bc)i; for example (1+2i)(3+4i) = −5+10i.
        return new ComplexNumber((lhs.Real * rhs.Real) - (lhs.Imaginary * rhs.Imaginary), (lhs.Real * rhs.Imaginary) + (lhs.Imaginary * rhs.Real));
    }

    public static ComplexNumber operator /(ComplexNumber lhs, ComplexNumber rhs)
    {
        ComplexNumber result;
        double denominator;

        // Dividing through by the larger part of rhs keeps the ratio at most 1 in size, so c²+d²
        // is never formed and cannot overflow. For example, (1+2i)/(3+4i) takes the else branch:
        // quotient 0.75, denominator 6.25, result 0.44+0.08i. A zero divisor gives NaN parts.
        if (System.Math.Abs(rhs.Imaginary) < System.Math.Abs(rhs.Real))
        {
            double quotient = rhs.Imaginary / rhs.Real;
            denominator = rhs.Real + (rhs.Imaginary * quotient);
            result.Real = (lhs.Real + (lhs.Imaginary * quotient)) / denominator;
            result.Imaginary = (lhs.Imaginary - (lhs.Real * quotient)) / denominator;
        }
        else
        {
            double quotient = rhs.Real / rhs.Imaginary;
            denominator = rhs.Imaginary + (rhs.Real * quotient);
            result.Real = (lhs.Imaginary + (lhs.Real * quotient)) / denominator;
            result.Imaginary = (-(lhs.Real) + (lhs.Imaginary * quotient)) / denominator;
        }

        return result;
    }

    public override int GetHashCode()
    {
        // XOR hash: a+bi and b+ai always collide.
        return Real.GetHashCode() ^ Imaginary.GetHashCode();
    }

    public override bool Equals(object obj)
    {
        if (obj == null)
            return false;
        // The exact type check means a boxed double never equals a ComplexNumber, despite the
        // implicit conversion.
        if (this.GetType() != obj.GetType())
            return false;

        ComplexNumber other = (ComplexNumber)obj;
        return ((Real == other.Real) && (Imaginary == other.Imaginary));
    }

}
