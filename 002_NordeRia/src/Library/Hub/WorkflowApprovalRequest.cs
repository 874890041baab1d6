/*
 * Holds one row of the WorkflowReviewRequests table: a request for another team member to review
 * and approve a workflow. Get loads a workflow's requests, and Create inserts a new one and
 * notifies the possible approvers. After that, setting RequestComments or IsApproved writes
 * straight to the table and raises PropertyChanged for binding. Approving locks the comments, and
 * the current user from Team.Current decides who may approve.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace NordeRia.Library.Hub
{
	public class WorkflowApprovalRequest : INotifyPropertyChanged
	{
		public event PropertyChangedEventHandler PropertyChanged;
		/// <summary>
		/// Stays -1 until Get or Create sets it from the table.
		/// </summary>
		internal int _Id = -1;
		private bool _IsApproved;
		private string _RequestComments = string.Empty;
		public Client Client { get; internal set; }
		public Workflow Workflow { get; internal set; }
		public DateTime RequestDate { get; internal set; }
		public Person Requestor { get; internal set; }
		public Person Approver { get; internal set; }
		public DateTime? ApprovalDate { get; internal set; }
		public bool CanChange { get { return !_IsApproved; } }
		public bool IsReadOnly { get { return !CanChange; } }
		public String RequestComments
		{
			get
			{
				return _RequestComments;
			}
			set
			{
				// Rejected or unchanged values are not stored, yet PropertyChanged still fires so
				// bound controls read back the kept text.
				if (CanChange && _RequestComments != value)
				{
					_RequestComments = value;
					// Single quotes are doubled so the comment stays inside the SQL string
					// literal; for example, it's becomes it''s.
					using (var ds = DataStore.Create())
						ds.Update("UPDATE WorkflowReviewRequests SET RequestComments='{0}' WHERE WorkflowReviewRequestId={1}", _RequestComments.Replace("'", "''"), _Id);
				}
				OnPropertyChanged("RequestComments");
			}
		}
		public bool CanUserApprove
		{
			get
			{
				// True when the user is not the requester, may approve workflows, and either no
				// one has approved yet or this user approved within the last five minutes. For
				// example, approving at 10:00 allows undoing it until 10:05.
				return (Requestor.Id != Team.Current.User.Id) && Team.Current.User.CanApproveWorkflows && ((Approver == null) || ((Approver.Id == Team.Current.User.Id) && ApprovalDate.HasValue && (DateTime.Now.Subtract(ApprovalDate.Value).TotalMinutes <= 5)));
			}
		}
		public bool IsApproved
		{
			get
			{
				return _IsApproved;
			}
			set
			{
				// Without permission, or when CanUserApprove is false, the set is silently ignored
				// and no change event fires.
				if (!Team.Current.User.CanApproveWorkflows)
					return;

				if (CanUserApprove)
				{
					if (_IsApproved == value)
						return;

					_IsApproved = value;

					if (_IsApproved)
					{
						// The in-memory date is taken here, while the stored one comes from a
						// second DateTime.Now below, so the two can differ slightly.
						ApprovalDate = DateTime.Now;
						Approver = Team.Current.User;

						Notification.Create(Requestor, string.Format("Your workflow review of {0} was approved by {1}.", Workflow.FullName, Team.Current.User.Name), NotificationActionType.WorkflowApprovalRequest, Workflow.Id);
						Team.Current.User.CaptureStatistic(UserStatisticTypes.ReviewedWorkflow);
					}
					else
					{
						ApprovalDate = null;
						Approver = null;
					}

					using (var ds = DataStore.Create())
						ds.Update("UPDATE WorkflowReviewRequests SET IsApproved={0}, ApprovalDate={1}, ApproverId={2} WHERE WorkflowReviewRequestId={3}", _IsApproved ? 1 : 0, _IsApproved ? "'" + DateTime.Now.ToString("s") + "'" : "NULL", Team.Current.User.Id, _Id);

					OnPropertyChanged("IsApproved");
					OnPropertyChanged("IsReadOnly");
					OnPropertyChanged("CanChange");
					OnPropertyChanged("Approver");
					OnPropertyChanged("ApprovalDate");
				}
			}
		}

		public static List<WorkflowApprovalRequest> Get(Workflow Workflow)
		{
			List<WorkflowApprovalRequest> requests = new List<WorkflowApprovalRequest>();

			using (var ds = DataStore.Create())
			{
				var reader = ds.Select("SELECT WorkflowReviewRequestId, RequestorId, RequestDate, RequestComments, IsApproved, ApproverId, ApprovalDate FROM WorkflowReviewRequests WHERE WorkflowId={0}", Workflow.Id);

				// HasRows is checked before each Read, and rows with a non-positive id are
				// skipped.
				while (reader.HasRows && reader.Read())
				{
					int reqId = reader["WorkflowReviewRequestId"].AsInt();

					if (reqId <= 0)
						continue;

					// Backing fields are set directly, so loading runs no permission check,
					// database write or notification.
					var req = new WorkflowApprovalRequest()
					{
						_Id = reqId,
						Requestor = Team.Current.Members.FirstOrDefault(mem => mem.Id == reader["RequestorId"].AsInt()),
						RequestDate = reader["RequestDate"].AsDateTime(DateTime.MinValue),
						_RequestComments = reader["RequestComments"].AsString(),
						_IsApproved = reader["IsApproved"].AsBool(),
						Workflow = Workflow
					};

					// Approver and date are read only for approved rows; other rows keep null.
					if (req.IsApproved)
					{
						req.Approver = Team.Current.Members.FirstOrDefault(mem => mem.Id == reader["ApproverId"].AsInt());
						req.ApprovalDate = reader["ApprovalDate"].AsDateTime(DateTime.MinValue);
					}

					requests.Add(req);
				}
			}

			return requests;
		}

		public static WorkflowApprovalRequest Create(Workflow Workflow)
		{
			var request = new WorkflowApprovalRequest()
			{
				Requestor = Team.Current.User,
				Workflow = Workflow,
				RequestDate = DateTime.Now
			};

			using (var ds = DataStore.Create())
				request._Id = ds.Insert("INSERT INTO WorkflowReviewRequests (WorkflowId, RequestorId, RequestDate) VALUES ({0}, {1}, '{2}')", Workflow.Id, Team.Current.User.Id, DateTime.Now.ToString("s"));

			// Every member who can approve workflows, except the requester, gets the notification.
			Notification.Create(Team.Current.Members.Where(u => u.CanApproveWorkflows && (u.Id != Team.Current.User.Id)).ToList(), string.Format("{0} requested you to review and approve the {1} workflow.", Team.Current.User.Name, Workflow.FullName), NotificationActionType.WorkflowApprovalRequest, Workflow.Id);
			Team.Current.User.CaptureStatistic(UserStatisticTypes.CreatedWorkflowReview);

			return request;
		}

		public void Delete()
		{
			// Only the row is removed; the object and any list holding it stay as they are.
			using (var ds = DataStore.Create())
				ds.Update("DELETE FROM WorkflowReviewRequests WHERE WorkflowReviewRequestId={0}", _Id);
		}

		private void OnPropertyChanged(string PropertyName)
		{
			if (PropertyChanged != null)
				PropertyChanged(this, new PropertyChangedEventArgs(PropertyName));
		}
	}
}
