-- ReportProc's tables, on PostgreSQL in place of SQL Server.
CREATE FUNCTION getdate() RETURNS timestamp AS 'SELECT localtimestamp' LANGUAGE sql;

CREATE TABLE report_queue
(
  row_id serial PRIMARY KEY,
  report_type text,
  printer_name text,
  number_of_copies int,
  args text,
  start_print_time timestamp,
  end_print_time timestamp
);

CREATE TABLE receive_header
(
  store_number int,
  receive_id int,
  PRIMARY KEY (store_number, receive_id)
);

CREATE TABLE receive_line
(
  store_number int,
  receive_id int,
  line_number int,
  item text,
  quantity int,
  PRIMARY KEY (store_number, receive_id, line_number)
);
