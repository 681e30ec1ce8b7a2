using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;

namespace Licensing;

/// <summary>
/// Holds a licence verdict: an UpdateState, a seat count, a Platform value used as edition or
/// refusal reason, two names and an optional expiry, all mutable through Get/Set pairs.
/// DescribeState and DescribeEdition check the state first and fall back to the Platform value only
/// when the state is neither Evaluation nor Licensed. Equality, hashing, Clone and ToString all work over
/// the same six fields. Mutating an instance while it is a dictionary key or set member changes its
/// hash and strands it.
/// </summary>
public sealed class LicenseInfo : IEquatable<LicenseInfo>
{
	private UpdateState state;

	private int seatCount;

	private Platform edition;

	private string displayName;

	private string shortName;

	private DateTime? expiresOn;

	/// <summary>
	/// Names start as Messages.S() and expiry as null. The edition is Platform.None2 when the
	/// argument is omitted.
	/// </summary>
	public LicenseInfo(UpdateState state, int seatCount, Platform edition = Platform.None2)
	{
		this.state = state;
		this.seatCount = seatCount;
		this.edition = edition;
		displayName = Messages.Messages.S();
		shortName = Messages.Messages.S();
	}

	private Type EqualityContract
	{
		get
		{
			return typeof(LicenseInfo);
		}
	}

	public UpdateState GetState()
	{
		return state;
	}

	public void SetState(UpdateState value)
	{
		state = value;
	}

	public int GetSeatCount()
	{
		return seatCount;
	}

	public void SetSeatCount(int value)
	{
		seatCount = value;
	}

	public Platform GetEdition()
	{
		return edition;
	}

	public void SetEdition(Platform value)
	{
		edition = value;
	}

	public string GetDisplayName()
	{
		return displayName;
	}

	public void SetDisplayName(string value)
	{
		displayName = value;
	}

	public string GetShortName()
	{
		return shortName;
	}

	public void SetShortName(string value)
	{
		shortName = value;
	}

	public DateTime? GetExpiresOn()
	{
		return expiresOn;
	}

	public void SetExpiresOn(DateTime? value)
	{
		expiresOn = value;
	}

	/// <summary>
	/// True for every state except Blocked, Licensed and Idle included.
	/// </summary>
	public bool IsRestricted()
	{
		return GetState() != UpdateState.Blocked;
	}

	/// <summary>
	/// True only for the Evaluation state.
	/// </summary>
	public bool IsTrial()
	{
		return GetState() == UpdateState.Evaluation;
	}

	public string DescribeState()
	{
		// Evaluation reports seats: with seatCount 3 the text is "3" followed by Gp(), and with exactly
		// 1 it is GQ() alone. Licensed gives GP(). Any other state maps the edition, and unlisted
		// values such as None2 fall to Gt().
		return (GetState() == UpdateState.Evaluation) ? ((GetSeatCount() != 1) ? $"{GetSeatCount()}{Messages.Messages.Gp()}" : Messages.Messages.GQ()) : ((GetState() == UpdateState.Licensed) ? Messages.Messages.GP() : GetEdition() switch
		{
			Platform.Suspended => Messages.Messages.Gq(), 
			Platform.Expired => Messages.Messages.GR(), 
			Platform.KeyInvalid => Messages.Messages.Gr(), 
			Platform.ServerRejected => Messages.Messages.GS(), 
			Platform.ClockSkew => Messages.Messages.Gs(), 
			Platform.NeverVerified => Messages.Messages.GT(), 
			_ => Messages.Messages.Gt(), 
		});
	}

	public string DescribeEdition()
	{
		// Same branching as DescribeState, except that Evaluation gives Gu() whatever the seat count,
		// and unlisted editions fall to GY().
		return (GetState() == UpdateState.Evaluation) ? Messages.Messages.Gu() : ((GetState() == UpdateState.Licensed) ? Messages.Messages.GU() : (GetEdition() switch
		{
			Platform.Suspended => Messages.Messages.GV(), 
			Platform.Expired => Messages.Messages.Gv(), 
			Platform.KeyInvalid => Messages.Messages.GW(), 
			Platform.ServerRejected => Messages.Messages.Gw(), 
			Platform.ClockSkew => Messages.Messages.GX(), 
			Platform.NeverVerified => Messages.Messages.Gx(), 
			_ => Messages.Messages.GY(), 
		}));
	}

	public override string ToString()
	{
		StringBuilder builder = new StringBuilder();
		builder.Append(Messages.Messages.Gy());
		builder.Append(Messages.Messages.l());
		// PrintMembers always returns true, so a space always precedes the closing brace.
		if (PrintMembers(builder))
		{
			builder.Append(' ');
		}
		builder.Append('}');
		return builder.ToString();
	}

	private bool PrintMembers(StringBuilder builder)
	{
		// Throws InsufficientExecutionStackException instead of overflowing the stack if printing
		// recurses too deeply.
		RuntimeHelpers.EnsureSufficientExecutionStack();
		builder.Append(Messages.Messages.GZ());
		builder.Append(GetState().ToString());
		builder.Append(Messages.Messages.Gz());
		builder.Append(GetSeatCount().ToString());
		builder.Append(Messages.Messages.gA());
		builder.Append(GetEdition().ToString());
		builder.Append(Messages.Messages.Gd());
		builder.Append(GetDisplayName());
		builder.Append(Messages.Messages.GD());
		builder.Append(GetShortName());
		builder.Append(Messages.Messages.ga());
		builder.Append(GetExpiresOn().ToString());
		builder.Append(Messages.Messages.gB());
		builder.Append(IsRestricted().ToString());
		builder.Append(Messages.Messages.gb());
		builder.Append(IsTrial().ToString());
		builder.Append(Messages.Messages.gC());
		builder.Append(DescribeState());
		builder.Append(Messages.Messages.gc());
		builder.Append(DescribeEdition());
		return true;
	}

	public static bool operator !=(LicenseInfo left, LicenseInfo right)
	{
		return !(left == right);
	}

	public static bool operator ==(LicenseInfo left, LicenseInfo right)
	{
		return (object)left == right || (left is not null && left.Equals(right));
	}

	public override int GetHashCode()
	{
		// Combines the same fields Equals compares, in the same order, multiplying by -1521134295
		// at each step, so equal instances hash alike.
		return (((((EqualityComparer<Type>.Default.GetHashCode(EqualityContract) * -1521134295 + EqualityComparer<UpdateState>.Default.GetHashCode(state)) * -1521134295 + EqualityComparer<int>.Default.GetHashCode(seatCount)) * -1521134295 + EqualityComparer<Platform>.Default.GetHashCode(edition)) * -1521134295 + EqualityComparer<string>.Default.GetHashCode(displayName)) * -1521134295 + EqualityComparer<string>.Default.GetHashCode(shortName)) * -1521134295 + EqualityComparer<DateTime?>.Default.GetHashCode(expiresOn);
	}

	public override bool Equals(object obj)
	{
		return Equals(obj as LicenseInfo);
	}

	public bool Equals(LicenseInfo other)
	{
		// Compares all six fields by value, with strings compared by content. The EqualityContract
		// check always passes between two instances because the class is sealed.
		return (object)this == other || (other is not null && EqualityContract == other.EqualityContract && EqualityComparer<UpdateState>.Default.Equals(state, other.state) && EqualityComparer<int>.Default.Equals(seatCount, other.seatCount) && EqualityComparer<Platform>.Default.Equals(edition, other.edition) && EqualityComparer<string>.Default.Equals(displayName, other.displayName) && EqualityComparer<string>.Default.Equals(shortName, other.shortName) && EqualityComparer<DateTime?>.Default.Equals(expiresOn, other.expiresOn));
	}

	public LicenseInfo Clone()
	{
		return new LicenseInfo(this);
	}

	/// <summary>
	/// Copies all six fields. The name strings are shared references.
	/// </summary>
	private LicenseInfo(LicenseInfo original)
	{
		state = original.state;
		seatCount = original.seatCount;
		edition = original.edition;
		displayName = original.displayName;
		shortName = original.shortName;
		expiresOn = original.expiresOn;
	}

	/// <summary>
	/// Yields only state, seat count and edition. Names and expiry are not deconstructed.
	/// </summary>
	public void Deconstruct(out UpdateState state, out int seatCount, out Platform edition)
	{
		state = GetState();
		seatCount = GetSeatCount();
		edition = GetEdition();
	}
}
