/*
 * Reads hub clients, their workflows and capture document versions from the database. Each query
 * opens its own DataStore in a using block and passes any id as the {0} argument of Select.
 * Workflows, GetClientFromWorkflowId and All return an empty result or null when
 * HubConnection.User is null, and they swallow exceptions. GetDocumentVersions does neither, so
 * its database errors reach the caller.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Data.SqlClient;
using System.Data;
using NordeRia.Library.Legacy;

namespace NordeRia.Library.Hub
{
    public class Client
	{
		/// <summary>
		/// Gets the ID of the client
		/// </summary>
		public int Id { get; set; }

		public int RobotId { get; internal set; }

		/// <summary>
		/// Gets the name of the client
		/// </summary>
		public string Name { get; set; }

		public string ClientName { get; internal set; }

		/// <summary>
		/// The sync dialog's drop-down shows this.
		/// </summary>
		public override string ToString()
		{
			return Name;
		}

		/// <summary>
		/// Lists this client's non-hidden workflows whose Status is not 5, ordered by name, and
		/// keeps only rows with a WorkflowId above zero. Each Workflow points back to this instance
		/// through Client.
		/// </summary>
		public Workflow[] Workflows
		{
			get
			{
				try
				{
					// With no user the database is never touched.
					if (HubConnection.User == null)
						return new Workflow[] { };
					List<Workflow> workflows = new List<Workflow>();
					using (DataStore dataStore = DataStore.Create())
					{
						DataReader dbResult = dataStore.Select(@"SELECT WorkflowId, Name FROM DeliveryWorkflows WITH (NOLOCK) WHERE IsHidden=0  AND  Status != 5 AND ClientId={0} ORDER BY Name ASC;", Id);

						while (dbResult.HasRows && dbResult.Read())
						{
							int workflowId = dbResult["WorkflowId"].AsInt();
							if (workflowId > 0)
								workflows.Add(new Workflow()
								{
									Id = workflowId,
									Name = dbResult["Name"].AsString(),
									Client = this
								});
						}
					}

					return workflows.ToArray();
				}
				catch (Exception)
				{
					return new Workflow[] { };
				}
			}
		}

		/// <summary>
		/// True only when the query succeeds and Users has at least one row; an empty table gives
		/// false, the same as a connection failure.
		/// </summary>
		public static bool CanReachHub()
		{
			try
			{
				using (DataStore dataStore = DataStore.Create())
				{
					DataReader dbResult = dataStore.Select(@"SELECT TOP 1 Id FROM Users");

					if (dbResult.HasRows && dbResult.Read())
					{
						return true;
					}
				}
	
				return false;
			}
			catch (Exception)
			{
				return false;
			}
		}

		/// <summary>
		/// Only the first matching row is read. Null comes back when there is no user, no match,
		/// the workflow is hidden, the client is deleted or missing, or any exception occurs.
		/// </summary>
		public static Client GetClientFromWorkflowId(int WorkflowId)
		{
			try
			{
				if (HubConnection.User == null)
					return null;
				using (DataStore dataStore = DataStore.Create())
				{
					DataReader dbResult = dataStore.Select(@"SELECT ClientId, Clients.Name AS ClientName FROM DeliveryWorkflows WITH (NOLOCK) LEFT OUTER JOIN Clients WITH (NOLOCK) ON DeliveryWorkflows.ClientId = Clients.Id WHERE DeliveryWorkflows.IsHidden=0 AND Clients.IsDeleted = 0 AND DeliveryWorkflows.WorkFlowId={0};", WorkflowId);

					if (dbResult.HasRows && dbResult.Read())
					{
						// Only Id and Name are filled; RobotId and ClientName keep their defaults.
						return new Client()
						{
							Id = dbResult["ClientId"].AsInt(),
							Name = dbResult["ClientName"].AsString()
						};
					}
				}
			}
			catch (Exception)
			{
			}
			return null;
		}

		/// <summary>
		/// The hubId argument is matched against the RobotId column. No user check or catch happens
		/// here, and no ordering is applied, so rows come back in whatever order the database
		/// returns.
		/// </summary>
		public static List<CaptureDocument> GetDocumentVersions(int hubId)
		{
			List<CaptureDocument> captureDocuments = new List<CaptureDocument>();

			using (DataStore dataStore = DataStore.Create())
			{
				DataReader dbResult = dataStore.Select("SELECT Name, IsPublished, Version, CreatedDate FROM CaptureDocuments WHERE RobotId = {0};", hubId);

				while (dbResult.HasRows && dbResult.Read())
				{
					string name = dbResult["Name"].ToString();
					string version = dbResult["Version"].ToString();
					DateTime versionDate = dbResult["CreatedDate"].AsDateTime();
					bool isPublished = dbResult["IsPublished"].AsBool();

					CaptureDocument captureDocument = new CaptureDocument()
					{
						Name = name,
						IsPublished = isPublished,
						Version = version,
						VersionDate = versionDate
					};

					captureDocuments.Add(captureDocument);
				}
			}

			return captureDocuments;
		}

		/// <summary>
		/// Returns non-deleted clients with at least one non-hidden workflow, by name. This count
		/// ignores Status, while Workflows drops Status 5, so a listed client can still show an
		/// empty Workflows array.
		/// </summary>
		public static Client[] All
		{
			get
			{
				// This check sits outside the try, before any connection is opened.
				if (HubConnection.User == null)
					return new Client[] { };
				try
				{
					List<Client> clients = new List<Client>();
					using (DataStore dataStore = DataStore.Create())
					{
						DataReader dbResult = dataStore.Select(@"SELECT Id, Name FROM Clients WITH (NOLOCK) WHERE IsDeleted=0 AND (SELECT COUNT(1) AS WorkflowCount FROM DeliveryWorkflows WITH (NOLOCK) WHERE DeliveryWorkflows.ClientId=Clients.Id AND DeliveryWorkflows.IsHidden=0)>0 ORDER BY Name ASC;");

						while (dbResult.HasRows && dbResult.Read())
						{
							int clientId = dbResult["Id"].AsInt();
							if (clientId > 0)
								clients.Add(new Client()
								{
									Id = clientId,
									Name = dbResult["Name"].AsString()
								});
						}
					}

					return clients.ToArray();
				}
				catch (Exception)
				{
					return new Client[] { };
				}
			}
		}
	}
}
