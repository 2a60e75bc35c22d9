using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Security.Cryptography;

namespace PelreZo.Flux;
using PelreZo.Common;

/// <summary>
/// Represents the result of an operation that can either succeed or fail
/// Allowing seemless string conversion and logical null checks
/// </summary>
/// <typeparam name="TValue">The derserve value type</typeparam>
public readonly struct Result<TValue>
{
    /// <summary>
    /// A default(Result&lt;TValue&gt;) has IsFailed false and a default value, so it acts as a
    /// success holding default.
    /// </summary>
    private readonly TValue _value;
    private readonly string _error;

    /// <summary>
    /// Gets the success value
    /// This will not be null on success
    /// </summary>
    public TValue Value => _value;

    /// <summary>
    /// Gets the value or default if this is a failure
    /// </summary>
    public TValue ValueOrDefault
    {
        get
        {
            // This returns _value even when the result failed. On a failure _value is default, so
            // the output is the same either way.
            if (_value is not null)
                return _value;
            return default(TValue);
        }
    }

    /// <summary>
    /// Gets the error value if this is a failure
    /// If this was a success result, this will always be null.
    /// </summary>
    public string Error
    {
        get
        {
            // Masks any stored error when the result succeeded.
            if (!this.IsFailed)
                return null;
            return _error;
        }
    }

    /// <summary>
    /// Gets if this result has failed
    /// </summary>
    public bool IsFailed { get; }

    private Result(bool isFailed, TValue value, string error)
    {
        this.IsFailed = isFailed;
        this._value = value;
        this._error = error;
    }

    /// <summary>
    /// Creates a result from a success value
    /// </summary>
    /// <param name="value">The value</param>
    /// <returns>a new success result</returns>
    public static Result<TValue> Success(TValue value)
    {
        return new Result<TValue>(false, value, null);
    }

    /// <summary>
    /// Creates a result from a failed result
    /// </summary>
    /// <param name="error">The error message</param>
    /// <returns>a new fail result</returns>
    public static Result<TValue> Fail(string error)
    {
        // A failed result always holds default for the value, so Value on a failure gives default
        // rather than throwing.
        return new Result<TValue>(true, default, error);
    }

    /// <summary>
    /// Implicit conversion from success value to result
    /// </summary>
    /// <param name="value">The value</param>
    /// <returns>a result instance with the value</returns>
    public static implicit operator Result<TValue>(TValue value)
        => new (false, value , null)!;

    /// <summary>
    /// Implicit conversion from result to success value
    /// If the result was a failure, an exception is thrown
    /// </summary>
    /// <param name="result">the result</param>
    /// <returns>the success value</returns>
    /// <exception cref="InvalidOperationException">thrown when the result was a failure and no error was set</exception>
    public static implicit operator TValue(Result<TValue> result)
    {
        // A success holding null still converts here without throwing.
        if (result.IsFailed == false)
            return result.Value;

        // If there is an error, throw it as an exception else throw an invalid operation.
        if (string.IsNullOrEmpty(result._error) == false)
            throw new Exception(result._error);
        else
            throw new InvalidOperationException("Cannot cast an error Result to TValue.");
    }

    /// <summary>
    /// Matches a result against a value and error type
    /// </summary>
    /// <param name="value">the value function</param>
    /// <param name="error">the error function</param>
    /// <typeparam name="TResult">the result matching type</typeparam>
    /// <returns>the result of the match</returns>
    public TResult Match<TResult>(Func<TValue,TResult> value, Func<string,TResult> error)
    {
        if (IsFailed == false)
            return value(_value);
        
        // The error callback gets _error directly, which can be null if Fail was given null.
        return error(_error);
    }

    /// <summary>
    /// Checks if this result is the value provided
    /// </summary>
    /// <param name="value">the value to check</param>
    /// <returns>true if this result is the value, otherwise false</returns>
    public bool Is(TValue value)
    {
        if (this.IsFailed)
            return false;
        // object.Equals handles a null on either side and uses the value type's own Equals.
        if (object.Equals(value, _value))
            return true;
        return false;
    }

    /// <summary>
    /// Checks if the result failed and gets the error
    /// </summary>
    /// <param name="error">outputs the error</param>
    /// <returns>true if result failed, otherwise false</returns>
    public bool Failed(out string error)
    {
        // On success the error comes out as an empty string, not null, unlike the Error property.
        error = this.IsFailed ? this._error : string.Empty;
        return this.IsFailed;
    }

    /// <summary>
    /// Checks if the result succeeded, outputting the success value
    /// </summary>
    /// <param name="value">outputs the value</param>
    /// <returns>true if succeeded, otherwise flase</returns>
        public bool Success(out TValue value)
        {
            value = IsFailed == false
                ? _value
                : default!;
            return IsFailed == false;
        }
}
