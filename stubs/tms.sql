-- Stand-in TMS database: the tables and columns that SageLink's SageDB reads and writes, with
-- sample rows for each setting and for each path the posting forms take. Make tms.db from it with
--   sqlite3 tms.db < stubs/tms.sql
-- Amounts are in hundredths; dates are YYYY-MM-DD.

CREATE TABLE settings (key TEXT PRIMARY KEY, value TEXT);

-- result: NULL while the sequence waits to be posted, then 0 (posted) or 1 (posted with errors).
CREATE TABLE sequences (seq INTEGER PRIMARY KEY, branch INTEGER NOT NULL, date TEXT NOT NULL, result INTEGER, message TEXT);
CREATE TABLE dept_groups (grp INTEGER PRIMARY KEY, name TEXT NOT NULL, sage_code TEXT);
CREATE TABLE departments (dept INTEGER PRIMARY KEY, name TEXT NOT NULL, sage_code TEXT, grp INTEGER REFERENCES dept_groups);
CREATE TABLE dept_sales (seq INTEGER REFERENCES sequences, dept INTEGER REFERENCES departments, tax INTEGER NOT NULL, qty INTEGER NOT NULL, value INTEGER NOT NULL, tax_amt INTEGER NOT NULL);
CREATE TABLE fixed_totals (seq INTEGER REFERENCES sequences, name TEXT NOT NULL, sage_code TEXT, value INTEGER NOT NULL);
CREATE TABLE plus (plu INTEGER PRIMARY KEY, name TEXT NOT NULL, sage_code TEXT);
CREATE TABLE customers (customer INTEGER PRIMARY KEY, name TEXT NOT NULL, sage_ref TEXT);

-- status: NEW, PENDING while being posted, POSTED with the Sage invoice number (99999999: the
-- customer has no Sage reference; 99999998: posting failed).
CREATE TABLE invoices (id INTEGER PRIMARY KEY, branch INTEGER NOT NULL, sale_id INTEGER NOT NULL, customer INTEGER REFERENCES customers,
    clerk TEXT NOT NULL, date TEXT NOT NULL, time TEXT NOT NULL, total INTEGER NOT NULL, status TEXT NOT NULL DEFAULT 'NEW', sage_invoice INTEGER);
-- file 1 is the PLU file, and record is then the PLU number.
CREATE TABLE invoice_items (invoice INTEGER REFERENCES invoices, file INTEGER NOT NULL, record INTEGER NOT NULL, tax INTEGER NOT NULL, qty INTEGER NOT NULL, value INTEGER NOT NULL, tax_amt INTEGER NOT NULL);

INSERT INTO settings VALUES
    ('ACCFORSALES', 'TILLSALE'), ('SAGECOPATH', 'company'), ('SAGEUSER', 'manager'), ('SAGEPASSWORD', ''),
    ('DETAILSSALES', 'Till sales'), ('DETAILSPAYMENT', 'Till takings'), ('DATAPATH', '.'),
    ('DISPLAYNAME', 'SageLink'), ('FROMEMAIL', 'sagelink@shop.example'), ('TOEMAIL', 'accounts@shop.example'),
    ('SMTPSERVER', 'localhost'), ('SMTPPORT', '25'), ('SMTPUSER', ''), ('SMTPPASSWORD', ''),
    ('POSTGROUPS', '0'), ('POSTFINANCIALS', '1'), ('USEPOLLINGDATE', '1'), ('POSTEODSALES', '1'), ('POSTCUSTACCS', '1'),
    ('EMAILRESULTS', '0'), ('EMAILONLYERRORS', '0'), ('DEPTNUMBER', '0'),
    ('TAXRATE0', '1'), ('TAXRATE1', '0'), ('TAXRATE2', '5'), ('TAXRATE3', '2'), ('TAXRATE4', '9'), ('TAXRATE5', '9'),
    ('TAXRATE6', '9'), ('TAXRATE7', '9'), ('TAXRATE8', '9'), ('TAXRATE9', '9'), ('TAXRATE10', '9');

INSERT INTO sequences (seq, branch, date) VALUES (101, 1, '2026-12-10'), (102, 2, '2026-12-11');

INSERT INTO dept_groups VALUES (1, 'Drinks', '4000'), (2, 'Food', '4010'), (3, 'Sundries', NULL);
INSERT INTO departments VALUES
    (1, 'Soft drinks', '4000', 1), (2, 'Hot drinks', '4001', 1), (3, 'Food', '4010', 2),
    (4, 'Newspapers', NULL, 3), (5, 'Gift cards', '4090', 3), (6, 'Refunds', '4000', 1);

INSERT INTO dept_sales VALUES
    (101, 1, 0, 12, 1250, 219), (101, 3, 1, 4, 800, 0), (101, 4, 4, 3, 240, 0), (101, 5, 4, 1, 1000, 0), (101, 6, 0, 1, -200, -35),
    (102, 1, 0, 5, 500, 88), (102, 2, 0, 3, 450, 79), (102, 3, 2, 2, 600, 30);

INSERT INTO fixed_totals VALUES
    (101, 'Cash', '1230', 3500), (101, 'Cheques', '1210', 0), (101, 'Paid out', '8200', -450), (101, 'Vouchers', '9999', 1000),
    (102, 'Card', '1200', 1747);

INSERT INTO plus VALUES (1, 'Cola 330ml', '4000'), (2, 'Sandwich', '4010'), (3, 'Gift card', '4090');

INSERT INTO customers VALUES (1, 'J Smith Builders', 'SMITH01'), (2, 'Walk-in account', NULL), (3, 'Jones Catering', 'JONES01');

-- Branch 1: a posted invoice with a 0.29 line and a non-PLU item; a customer without a Sage
-- reference; an invoice whose lines are all skipped (missing PLU record, stock code Sage lacks);
-- an invoice whose TMS total differs, for a customer whose own tax code overrides the products'. Branch 2:
-- one invoice.
INSERT INTO invoices (id, branch, sale_id, customer, clerk, date, time, total) VALUES
    (1, 1, 5001, 1, 'Anne', '2026-12-10', '09:15', 229), (2, 1, 5002, 2, 'Anne', '2026-12-10', '10:40', 500),
    (3, 1, 5003, 1, 'Bob', '2026-12-10', '11:05', 1000), (4, 1, 5004, 3, 'Bob', '2026-12-10', '12:30', 1000),
    (5, 2, 7001, 3, 'Carol', '2026-12-11', '14:00', 350);
INSERT INTO invoice_items VALUES
    (1, 1, 1, 0, 2, 170, 30), (1, 1, 2, 0, 1, 25, 4), (1, 3, 7, 0, 1, -50, 0),
    (2, 1, 1, 0, 5, 425, 75),
    (3, 1, 99, 0, 1, 500, 0), (3, 1, 3, 4, 1, 500, 0),
    (4, 1, 2, 0, 3, 900, 0),
    (5, 1, 1, 0, 2, 300, 50);
