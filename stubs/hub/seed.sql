-- Rows for a run against the Hub stand-in (hub_stub.py --seed seed.sql).
-- Sign-in: analyst / analyst (sends for review), reviewer / reviewer (approves). Hashes are
-- base64([16-byte salt][PBKDF2-HMACSHA1, 10000 iterations, 20 bytes]), as Authentication checks.
INSERT INTO Users (Id, Username, Name, PasswordHash, RoleId, CanApproveWorkflows, EmailAddress) VALUES
    (1, 'analyst', 'Ann Analyst', 'xjAw3gglCiQtDC1zIkjXJKx4d4+T9fG4MkCxAiphMPwt5ID5', 1, 0, 'analyst@localhost'),
    (2, 'reviewer', 'Rob Reviewer', 'SF769O/vJI+29w4nh4DKzWgtjuTMlYV/2doKdodYXfIF8H4O', 3, 1, 'reviewer@localhost');
INSERT INTO UserPasswords (UserId, PasswordHash) SELECT Id, PasswordHash FROM Users;
INSERT INTO Clients (Id, Name) VALUES (1, 'Northwind Clinic'), (2, 'Riverside Hospital');
INSERT INTO DeliveryWorkflows (WorkflowId, ClientId, Name) VALUES
    (101, 1, 'Claims intake'), (102, 1, 'Eligibility check'), (201, 2, 'Patient registration');
