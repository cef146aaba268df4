-- The table that the example's form reads; run.sh runs this before it starts the form.
DROP TABLE IF EXISTS product;
CREATE TABLE product (chosen boolean NOT NULL, code varchar(10) PRIMARY KEY, name varchar(20), price numeric(10,2));
INSERT INTO product VALUES (false, 'P001', '钢笔', 12.50), (true, 'P002', '铅笔', 1.20), (false, 'P003', '橡皮', 0.80);
