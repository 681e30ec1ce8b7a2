using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;

namespace Licensing;

/// <summary>
/// Carries the outcome of an activation attempt, a flag and a message, as a mutable value with
/// record-style equality, hashing, cloning and deconstruction. Its ToString prints both fields. Two
/// results are equal when the flag matches and the message text matches.
/// </summary>
public sealed class ActivationResult : IEquatable<ActivationResult>
{
	private bool isActive;

	private string message;

	public ActivationResult(bool isActive, string message)
	{
		this.isActive = isActive;
		this.message = message;
	}

	private Type EqualityContract
	{
		get
		{
			return typeof(ActivationResult);
		}
	}

	public bool GetIsActive()
	{
		return isActive;
	}

	public void SetIsActive(bool value)
	{
		isActive = value;
	}

	public string GetMessage()
	{
		return message;
	}

	public void SetMessage(string value)
	{
		message = value;
	}

	public override string ToString()
	{
		StringBuilder builder = new StringBuilder();
		builder.Append(Messages.Messages.gD());
		builder.Append(Messages.Messages.l());
		// PrintMembers always returns true, so the space before the closing brace is always
		// written.
		if (PrintMembers(builder))
		{
			builder.Append(' ');
		}
		builder.Append('}');
		return builder.ToString();
	}

	private bool PrintMembers(StringBuilder builder)
	{
		RuntimeHelpers.EnsureSufficientExecutionStack();
		builder.Append(Messages.Messages.gd());
		builder.Append(GetIsActive().ToString());
		builder.Append(Messages.Messages.N());
		builder.Append(GetMessage());
		return true;
	}

	public static bool operator !=(ActivationResult left, ActivationResult right)
	{
		return !(left == right);
	}

	public static bool operator ==(ActivationResult left, ActivationResult right)
	{
		return (object)left == right || (left is not null && left.Equals(right));
	}

	public override int GetHashCode()
	{
		// Hashes the same two fields Equals compares, so equal results hash alike. Changing either
		// field through a setter changes the hash.
		return (EqualityComparer<Type>.Default.GetHashCode(EqualityContract) * -1521134295 + EqualityComparer<bool>.Default.GetHashCode(isActive)) * -1521134295 + EqualityComparer<string>.Default.GetHashCode(message);
	}

	public override bool Equals(object obj)
	{
		return Equals(obj as ActivationResult);
	}

	public bool Equals(ActivationResult other)
	{
		// A null message equals only another null message.
		return (object)this == other || (other is not null && EqualityContract == other.EqualityContract && EqualityComparer<bool>.Default.Equals(isActive, other.isActive) && EqualityComparer<string>.Default.Equals(message, other.message));
	}

	public ActivationResult Clone()
	{
		return new ActivationResult(this);
	}

	/// <summary>
	/// Backs Clone by copying both fields, so the clone shares the message string.
	/// </summary>
	private ActivationResult(ActivationResult original)
	{
		isActive = original.isActive;
		message = original.message;
	}

	public void Deconstruct(out bool isActive, out string message)
	{
		isActive = GetIsActive();
		message = GetMessage();
	}
}
