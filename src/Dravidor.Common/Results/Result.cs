namespace Dravidor.Results;

/// <summary>
/// Servis sonucu: başarılıysa veri, değilse hata mesajı ve HTTP durum kodu.
/// </summary>
public class Result<T>
{
    public bool Success { get; private init; }
    public T? Data { get; private init; }
    public string? Error { get; private init; }
    public int StatusCode { get; private init; } = 200;

    public static Result<T> Ok(T data) => new() { Success = true, Data = data };

    public static Result<T> Fail(string message, int statusCode = 400) =>
        new() { Success = false, Error = message, StatusCode = statusCode };
}
