/*
 * Holds one process-wide Team, created on first access to Current, whose member list is filled
 * from the Users table. HubConnection.Authenticate calls Load after it stores the signed-in user;
 * Load refreshes the members and then picks the Person whose Id matches HubConnection.User, so
 * that user must be set first. RefreshUsers updates existing Person objects in place, which keeps
 * bindings to them live, and adds new ones; members no longer returned stay in the list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace NordeRia.Library.Hub
{
    public class Team
    {
        static Team _Current;
        public static Team Current
        {
            get
            {
                // Created lazily on first access, with no locking.
                return _Current ?? (_Current = new Team());
            }
        }

        List<Person> _Members = new List<Person>();
        public List<Person> Members
        {
            get
            {
                return _Members;
            }
            set
            {
                // A null value becomes an empty list, so _Members is never null.
                _Members = value ?? new List<Person>();
            }
        }

        /// <summary>
        /// Null when no member has the signed-in user's Id, for example when that row was skipped
        /// for having no name.
        /// </summary>
        public Person User { get; private set; }

        DateTime _LastCredentialExpirationCheck = DateTime.MinValue;

        /// <summary>
        /// Loads the team and makes the signed-in Hub user its User.
        /// </summary>
        internal void Load()
        {
            RefreshUsers();
            // Throws if HubConnection.User is null, so Load must come after a successful sign-in.
            User = _Members.FirstOrDefault(member => member.Id == HubConnection.User.Id);
        }

        private void RefreshUsers()
        {
            using (DataStore ds = DataStore.Create())
            {
                DataReader dr = ds.Select("SELECT Id, Name, RoleId, ADCredentials, IsOffshore, EmailAddress, StartDate, EndDate, IsWithTALTETRA, BirthDate, CanApproveWorkflows, DeskPhone, WorkPhone, CellPhone, RenvanixId, EmergencyContactName, EmergencyContactNumber, EmergencyContactRelation, ReportsTo FROM Users;");
                while (dr.HasRows && dr.Read())
                {
                    // A missing RoleId becomes -1 cast to Role; a missing IsOffshore counts as
                    // offshore.
                    string Fullname = dr["Name"].AsString(string.Empty.Trim());
                    Role Role = (Role)dr["RoleId"].AsInt(-1);
                    int Id = dr["Id"].AsInt(-1);
                    string ADCredentials = dr["ADCredentials"].AsString(string.Empty);
                    string personId = dr["RenvanixId"].AsString();
                    bool IsOffshore = dr["IsOffshore"].AsBool(true);
                    bool CanApproveWorkflows = dr["CanApproveWorkflows"].AsBool(false);

                    // Rows with no name, an Unknown role or no Id are skipped entirely.
                    if (!string.IsNullOrEmpty(Fullname) && Role != Role.Unknown && Id != -1)
                    {
                        Person member;
                        // Matches on Id so an existing Person object is updated rather than
                        // replaced.
                        if (_Members.Any(member => member.Id == Id))
                        {
                            member = _Members.FirstOrDefault(member => member.Id == Id);
                        }
                        else
                        {
                            // Person.Id ignores values below 1, so only a positive id is stored on
                            // the new object.
                            member = new Person() { Id = Id };
                            _Members.Add(member);
                        }

                        member.Name = Fullname;
                        member.Role = Role;
                        member.IsOffshore = IsOffshore;
                        member.ADCredentials = ADCredentials;
                        // A missing value gives false, from AsBool's default.
                        member.IsWithTALTETRA = dr["IsWithTALTETRA"].AsBool();
                        member.CanApproveWorkflows = CanApproveWorkflows;
                    }
                }
            }
        }
    }
}
