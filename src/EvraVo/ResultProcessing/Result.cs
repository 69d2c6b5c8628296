/*
 * Three readonly structs report success or failure without throwing. The first carries a success
 * value or an error, the second carries only an error, and the field-less Result is a marker that
 * converts into a success of the second. Each struct stores an _isErr flag plus payload fields,
 * and the Ok and Err factories fill the unused field with default. Callers read results back
 * through IsOk or IsErr out-parameters, Deconstruct, Unwrap or ToString. The implicit conversions
 * let a method declared to return a Result simply return a value, an error or Result.Ok().
 */
using System.Runtime.CompilerServices;

namespace EvraVo.ResultProcessing
{
    /// <summary>
    /// ドメイン層からアプリケーション層やプレゼンテーション層への返却に使用するリザルト型
    /// </summary>
    public readonly struct Result<TResult, TError>
    {
        /// <summary>
        /// The flag means error rather than success, so default(Result&lt;TResult, TError&gt;)
        /// reads as Ok and holds default(TResult).
        /// </summary>
        readonly bool _isErr;
        readonly TResult _value;
        readonly TError _errorValue;

        /// <summary>
        /// 成功値から<see cref="Result{TResult, TError}"/>インスタンスを初期化します。
        /// </summary>
        /// <param name="value">成功値</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static Result<TResult, TError> Ok(TResult value) => new Result<TResult, TError>(false, value, default);
        /// <summary>
        /// Stores the error and leaves _value as default(TResult).
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static Result<TResult, TError> Err(TError value) => new Result<TResult, TError>(true, default, value);
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal Result(bool isErr, TResult value, TError errorValue)
        {
            _isErr = isErr;
            _value = value;
            _errorValue = errorValue;
        }

        /// <summary>
        /// The out value is assigned even on error, where it is default when built through Err, so
        /// check the return value before using it.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public bool IsOk(out TResult value)
        {
            value = _value;
            return !_isErr;
        }
        /// <summary>
        /// Mirrors IsOk: the out error is default(TError) on a result built through Ok.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public bool IsErr(out TError error)
        {
            error = _errorValue;
            return _isErr;
        }

        /// <summary>
        /// <see cref="Result{TResult, TError}"/>から成功値を抽出します。
        /// <see cref="Result{TResult, TError}"/>がエラーの場合は、例外が発生します。
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public TResult Unwrap()
        {
            // Callers that cannot rule out an error should prefer IsOk or UnwrapOr over this
            // throwing path.
            if (_isErr) throw new System.InvalidOperationException("Unwrap on Error");
            return _value;
        }
        /// <summary>
        /// <see cref="Result{TResult, TError}"/>から成功値を抽出します。
        /// <see cref="Result{TResult, TError}"/>がエラーの場合は、代替値を返します。
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public TResult UnwrapOr(TResult defaultValue) => _isErr ? defaultValue : _value;

        #region Deconstructor
        /// <summary>
        /// Lets `var (isOk, value, error) = result;` unpack all three parts; both payloads are
        /// assigned whichever side is set.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void Deconstruct(out bool isOk, out TResult result, out TError error)
        {
            isOk = _isErr == false;
            result = _value;
            error = _errorValue;
        }
        /// <summary>
        /// Returns the success flag directly so it can be called inside an if while filling both
        /// payloads.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public bool Deconstruct(out TResult result, out TError error)
        {
            result = _value;
            error = _errorValue;
            return _isErr == false;
        }
        #endregion

        #region Convert
        /// <summary>
        /// Returning a TResult from a method typed as this Result wraps it with Ok, and returning a
        /// TError wraps it with Err.
        /// </summary>
        public static implicit operator Result<TResult, TError>(TResult value) => Result<TResult, TError>.Ok(value);
        public static implicit operator Result<TResult, TError>(TError error) => Result<TResult, TError>.Err(error);
        #endregion

        public override string ToString()
        {
            // For example Ok(5) or Err(NotFound), using each payload's own ToString.
            return _isErr ? $"Err({_errorValue})" : $"Ok({_value})";
        }
    }
    /// <summary>
    /// Error-only variant for operations with no success value; default(Result&lt;TError&gt;) also
    /// reads as Ok.
    /// </summary>
    public readonly struct Result<TError>
    {
        readonly bool _isErr;
        readonly TError _errorValue;

        /// <summary>
        /// 成功を表す<see cref="Result{TError}"/>インスタンスを初期化します。
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static Result<TError> Ok() => new Result<TError>(false, default);

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static Result<TError> Err(TError value) => new Result<TError>(true, value);

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal Result(bool isErr, TError errorValue)
        {
            _isErr = isErr;
            _errorValue = errorValue;
        }

        /// <summary>
        /// 条件がtrueならエラーを返す
        /// </summary>
        /// <param name="isFailed"></param>
        /// <param name="error"></param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static Result<TError> FailWhen(bool isFailed, TError error)
        {
            // Example: FailWhen(count == 0, e) gives Err(e) when count is 0 and Ok() when count is
            // 3.
            return isFailed == false ? Result<TError>.Ok() : Result<TError>.Err(error);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public bool IsOk() => !_isErr;

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public bool IsErr(out TError error)
        {
            error = _errorValue;
            return _isErr;
        }

        #region Deconstructor
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void Deconstruct(out bool isOk, out TError error)
        {
            isOk = _isErr == false;
            error = _errorValue;
        }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public bool Deconstruct(out TError error)
        {
            error = _errorValue;
            return _isErr == false;
        }
        #endregion

        #region Convert
        public static implicit operator Result<TError>(TError error) => Result<TError>.Err(error);
        /// <summary>
        /// The argument is ignored, so `return Result.Ok();` becomes a success for whatever TError
        /// the method declares.
        /// </summary>
        public static implicit operator Result<TError>(Result a) => Result<TError>.Ok();
        #endregion

        public override string ToString()
        {
            return _isErr ? $"Err({_errorValue})" : "Ok()";
        }
    }

    /// <summary>
    /// 流れが正しかったかのみを判定したいケースで用いるraw版のリザルト
    /// </summary>
    public readonly struct Result
    {
        /// <summary>
        /// The struct has no fields, so default is its only value.
        /// </summary>
        public static Result Ok() => default;
    }
}
