// Stand-in for Unity Cloud User Reporting (Unity.Cloud.UserReporting): inert; no report is ever created or sent.
using System;
using System.Collections.Generic;
using Unity.Cloud.UserReporting;
using Unity.Cloud.UserReporting.Client;
using UnityEngine;
using UnityEngine.UI;

/// <summary>The scene's reporting component; Instance is the last one awoken.</summary>
public class UserReportingScript : MonoBehaviour
{
	public static UserReportingScript Instance { get; private set; }

	public Dropdown CategoryDropdown;
	public InputField DescriptionInput;
	public InputField SummaryInput;
	public bool IsInSilentMode;
	public bool SendEventsToAnalytics;

	public bool isCreatingUserReport { get; private set; }

	void Awake() { Instance = this; }

	public void CreateUserReport(Action<UserReport> reportCallback = null) { }
}

/// <summary>Base of monitors that ask for a report when something goes wrong.</summary>
public class UserReportingMonitor : MonoBehaviour
{
	public void Trigger() { }
}

namespace Unity.Cloud.UserReporting
{
	public class UserReport
	{
		public List<UserReportAttachment> Attachments { get; set; } = new List<UserReportAttachment>();
	}

	public struct UserReportAttachment
	{
		public UserReportAttachment(string name, string fileName, string contentType, byte[] data) { }
	}
}

namespace Unity.Cloud.UserReporting.Client
{
	public class UserReportingClient { }
}

namespace Unity.Cloud.UserReporting.Plugin
{
	public static class UnityUserReporting
	{
		public static UserReportingClient CurrentClient { get; private set; }

		public static void Configure() { CurrentClient = new UserReportingClient(); }
	}
}
