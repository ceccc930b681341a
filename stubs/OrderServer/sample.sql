-- A small sample for a new data folder: one user (kim / 1234, company 1, storage 1), today's two
-- orders with waybills and lines, their products with stock and locations on map 11, a category.
insert into users   values (7, 'kim', '1234', '김포장', 'A');
insert into company values (1, '샘플상사');
insert into storage values (1, '본창고');

insert into gere values (201, 'CJ택배');
insert into sag1 values ('A1', '일반');

insert into ord values ('X0001', 1, date('now') || ' 09:10', '홍길동', '010-1111-2222', '이몽룡', '010-3333-4444',
                        '서울시 중구 1', 201, '문앞');
insert into ord values ('X0002', 1, date('now') || ' 10:20', '성춘향', '010-5555-6666', '성춘향', '010-5555-6666',
                        '부산시 동구 2', 201, '');

insert into ordbg values (1, 'A1', 'X0001', date('now'), '600100200301', 2, '', '', '', '');
insert into ordbg values (1, 'A1', 'X0002', date('now'), '600100200302', 1, '', '', '', '');

insert into evmelio values ('K0001', 'X0001', 'A1', 0, 1);
insert into evmelio values ('K0002', 'X0002', 'A1', 0, 1);

insert into osp values ('K0001', 1, 1, 2, 0, 1);
insert into osp values ('K0001', 2, 2, 1, 0, 1);
insert into osp values ('K0002', 1, 1, 1, 0, 1);

insert into sang values (1, '볼펜 흑색', '0.5mm', '자루', 500, '8801234500017', '12', 10, 2, 2, 0.01, '');
insert into sang values (2, '공책 A4', '80매', '권', 1500, '8801234500024', '20', 30, 21, 1, 0.3, '');

insert into sangc values (1, 1, '11-01-01-01', 120, 0);
insert into sangc values (2, 1, '11-01-02-01', 40, 0);

insert into img_sang values (1, 'm000', 's00001_m000', 0);

insert into location values ('11-01-01-01', 11, 1200, 600);
insert into location values ('11-01-02-01', 11, 3600, 1800);
