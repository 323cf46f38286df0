/*
 * Declares the enums that type, group and track the ownership of parameters, and the hooks run
 * after a parameter is read or edited.
 */
using System;
using System.Net;
using System.Threading.Tasks;
using JetBrains.Annotations;

// ReSharper disable NonReadonlyMemberInGetHashCode

namespace CfpLibrary.Parameters
{
	public enum ParameterType
	{
		List = 0,
		Float = 1,
		Integer = 2,
		String = 3,
		Hex = 4,
		IPAddress = 5,
		PushButton = 6
	}

	public enum DorrivioParameterGroup
	{
		Global = 0,
		Config = 1,
		Status = 2,
		Invalid = 3
	}
	
	/// <summary>
	/// Each value is a distinct bit, so several can be combined in one field.
	/// </summary>
	[Flags]
	internal enum ParameterControlFlags
	{
		LoadRequired = 1,
		SaveRequired = 2,
		RaiseOwnershipQuery = 4
	}

	internal enum ParameterOwnership
	{
		InitialSet = 0,
		QueryOwnership = 1,
		CfpIsMaster = 2,
		RemoteSubsystemIsMaster = 3
	}

	public interface IParameterPostReadAction
	{
		public Task<PostReadResult> triggerAction(CfpParameter parameter);		
	}

	public interface IParameterPostEditAction
	{
		/// <summary>
		/// Builds the prompt text from the parameter and the proposed value, before OnYes or OnNo
		/// runs.
		/// </summary>
		string Message(CfpParameter parameter, string newValue);

		MessageBoxButtons MessageButtons { get; }
		
		/// <summary>
		/// Each answer returns UpdateParameter or SkipUpdate.
		/// </summary>
		Task<PostEditResult> OnYes(CfpParameter parameter, string newValue);

		Task<PostEditResult> OnNo(CfpParameter parameter);
	}
}
