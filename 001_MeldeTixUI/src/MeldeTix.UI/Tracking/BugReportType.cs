namespace MeldeTix.UI.Tracking;

/// <summary>What a report from the report form is; sent lower-case as its <c>kind</c>.</summary>
public enum BugReportType
{
    Bug,
    FeatureRequest,
    Feedback
}
