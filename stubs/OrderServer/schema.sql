-- Stand-in order server's database: every table the client's SQL names, plus the login tables.
create table if not exists users   (code integer primary key, id text unique, password text, name text, gu text);
create table if not exists company (code integer primary key, name text);
create table if not exists storage (code integer primary key, name text);

create table if not exists ord      (xkey text primary key, gu integer, jdate text, jname text, jtel text,
                                     bname text, btel text, bjuso text, code integer, bmsg text);
create table if not exists gere     (code integer primary key, name text);
create table if not exists sag1     (gcode text primary key, gname text);
create table if not exists ordbg    (no1 integer, gcode text, xkey text, bdate text, obno text, bsu integer,
                                     bgu1 text, bgu2 text, bgu6 text, bigo text);
create table if not exists evmelio  (okey text primary key, xkey text, sg1 text, ock integer, cno integer);
create table if not exists osp      (okey text, sn integer, ksc integer, psu real, pck integer, no1 integer);
create table if not exists sang     (scode integer primary key, sname text, kug text, unit text, jum real, bar text,
                                     bulk text, bkx real, bky real, bkz real, weight real, bigo text);
create table if not exists sangc    (scode integer, cno integer, cbo text, cjg real, cjj real);
create table if not exists img_sang (scode integer, gu text, fname text, fsz integer);
create table if not exists location (bo text, mcode integer, xx integer, yy integer);
