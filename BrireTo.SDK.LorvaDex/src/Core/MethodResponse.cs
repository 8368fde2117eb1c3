using System;
using System.Diagnostics;

namespace BrireTo.SDK.LorvaDex.Core;

/// <summary>
/// Helper struct for returning error code and message from method.
/// If only an error string or error code is required, implicit conversion operators exists so method can simply
/// return error string or error code.
/// </summary>
[DebuggerDisplay("Success = {IsSuccess}, ErrorCode = {ErrorCode}, ErrorMessage = {ErrorMessage}")]
public struct MethodResponse
{
    public string? ErrorMessage { get; set; }
    public AudCalErrorCode ErrorCode { get; set; }

    public MethodResponse(AudCalErrorCode errorCode, string errorMessage)
    {
        this.ErrorCode = errorCode;
        this.ErrorMessage = errorMessage;
    }

    /// <summary>
    /// Appends the specified message as a new line onto the end of the currently stored error message,
    /// and sets the error code to Error.
    /// </summary>
    /// <param name="message"></param>
    public void AppendErrorMessage(string message)
    {
        if (string.IsNullOrEmpty(ErrorMessage))
        {
            ErrorMessage = message;
        }
        else
        {
            ErrorMessage += Environment.NewLine + message;
        }

        ErrorCode = AudCalErrorCode.Error;
    }

    /// <summary>
    /// NoData counts as success, so callers cannot tell it apart from Success by IsSuccess alone.
    /// </summary>
    public bool IsSuccess => ErrorCode == AudCalErrorCode.Success || ErrorCode == AudCalErrorCode.NoData;

    /// <summary>
    /// Lets a method return a bare error code; the message becomes empty.
    /// </summary>
    public static implicit operator MethodResponse(AudCalErrorCode error)
    {
        return new MethodResponse(error, string.Empty);
    }

    public static implicit operator AudCalErrorCode(MethodResponse data)
    {
        return data.ErrorCode;
    }
}

[DebuggerDisplay("Success = {IsSuccess}, ErrorCode = {ErrorCode}, ErrorMessage = {ErrorMessage}, Data = {Data}")]
public struct MethodResponse<T>
where T : new()
{
    public string? ErrorMessage { get; private set; }
    public AudCalErrorCode ErrorCode { get; set; }
    public T? Data { get; set; }

    /// <summary>
    /// Data is set to a new T rather than left default, so it is non-null for reference types.
    /// </summary>
    public MethodResponse(AudCalErrorCode errorCode, string errorMessage)
    {
        this.ErrorCode = errorCode;
        this.ErrorMessage = errorMessage;
        Data = new T();
    }

    public MethodResponse(AudCalErrorCode errorCode, string errorMessage, T data)
    {
        this.ErrorCode = errorCode;
        this.ErrorMessage = errorMessage;
        this.Data = data;
    }

    /// <summary>
    /// Appends the specified message as a new line onto the end of the currently stored error message,
    /// and sets the error code to Error.
    /// </summary>
    /// <param name="message"></param>
    public void AppendErrorMessage(string message)
    {
        if (string.IsNullOrEmpty(this.ErrorMessage))
        {
            this.ErrorMessage = message;
        }
        else
        {
            this.ErrorMessage += Environment.NewLine + message;
        }

        this.ErrorCode = AudCalErrorCode.Error;
    }



    public bool IsSuccess => this.ErrorCode == AudCalErrorCode.Success || this.ErrorCode == AudCalErrorCode.NoData;

    /// <summary>
    /// Returning plain data implies Success with an empty message.
    /// </summary>
    public static implicit operator MethodResponse<T>(T data)
    {
        return new MethodResponse<T>(AudCalErrorCode.Success, string.Empty, data);
    }

    /// <summary>
    /// Converting back yields Data only, dropping the error code and message.
    /// </summary>
    public static implicit operator T?(MethodResponse<T> data)
    {
        return data.Data;
    }
}
