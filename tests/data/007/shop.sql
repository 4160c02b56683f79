CREATE TABLE item (id INTEGER PRIMARY KEY AUTOINCREMENT, name nvarchar(20) NOT NULL DEFAULT 'none', price real, added datetime);
CREATE TABLE tag (id integer PRIMARY KEY, item_id integer NOT NULL REFERENCES item (id), label varchar(10));
GO
INSERT INTO item (name, price) VALUES ('pen', 1.5);
INSERT INTO item (name, price) VALUES ('ink', 2.25);
INSERT INTO tag (id, item_id, label) VALUES (7, 2, 'blue');
GO
CREATE INDEX ix_item_name ON item (name);
CREATE TRIGGER tr_item_added AFTER INSERT ON item BEGIN UPDATE item SET added = '2024-01-01' WHERE id = new.id; END;
GO
SELECT COUNT(*) FROM item
