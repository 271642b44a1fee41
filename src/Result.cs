/*
 * Operation outcomes carry a status, a message and StatusText, which every constructor sets to the
 * status name; the generic form also carries data. The exception constructors set EXCEPTION and
 * copy the exception's message. DataOrDefault hands out Data only when the status is OK.
 */
using System;

namespace QuaviRa.Launcher;

[Serializable]
public class Result
{
	public ResultStatus Status = ResultStatus.OK;
	public string Message = "";
	public string StatusText = "";

	public Result()
	{
		this.Status = ResultStatus.OK;
		this.StatusText = this.Status.ToString();
	}

	public Result(ResultStatus status)
	{
		this.Status = status;
		this.StatusText = this.Status.ToString();
	}

	public Result(ResultStatus status, string message)
	{
		this.Status = status;
		this.Message = message;
		this.StatusText = this.Status.ToString();
	}

	public Result(Exception ex)
	{
		this.Status = ResultStatus.EXCEPTION;
		this.Message = ex.Message;
		this.StatusText = this.Status.ToString();
	}

	public bool IsOk()
	{
		return Status == ResultStatus.OK;
	}
}

[Serializable]
public class Result<T>
{
	public T? Data;
	public ResultStatus Status = ResultStatus.OK;
	public string Message = "";
	public string StatusText = "";

	/// <summary>
	/// Points at DefaultT, so a failed DataOrDefault yields default(T): null for reference types,
	/// zero for numbers.
	/// </summary>
	private Func<T> DefaultValueFactory { get; } = DefaultT;

	
	public Result() : this(ResultStatus.OK)
	{
	}

	public Result(ResultStatus status)
	{
		this.Status = status;
		this.StatusText = this.Status.ToString();
	}

	public Result(ResultStatus status, string message, bool log = true)
	{
		this.Status = status;
		this.Message = message;
		this.StatusText = this.Status.ToString();
	}

	public Result(ResultStatus status, string message, T data)
	{
		this.Status = status;
		this.Message = message;
		this.Data = data;
		this.StatusText = this.Status.ToString();
	}

	public Result(T data)
	{
		this.Status = ResultStatus.OK;
		this.Data = data;
		this.StatusText = this.Status.ToString();
	}

	public Result(Exception ex)
	{
		this.Status = ResultStatus.EXCEPTION;
		this.Message = ex.Message;
		this.StatusText = this.Status.ToString();
	}

	public bool IsOk()
	{
		return Status == ResultStatus.OK;
	}

	/// <summary>
	/// For example, a Result&lt;int&gt; with status EXCEPTION returns 0 even if Data was set; with
	/// OK it returns Data, which may itself be null for reference types.
	/// </summary>
	public T? DataOrDefault()
	{
		if (!IsOk()) {
			return DefaultValueFactory();
		}

		return Data!;
	}

	private static T DefaultT()
	{
		// Wichtig: Dies erzeugt 'default' ohne Instanziierung (keine Funktions-Allocation)
		return default!;
	}
}
