:setvar DatabaseName "oledbhelper"
USE $(DatabaseName);
CREATE TABLE item (id INT AUTO_INCREMENT PRIMARY KEY, name VARCHAR(20) NOT NULL DEFAULT 'none', price DOUBLE, active BIT NOT NULL DEFAULT b'1', added DATETIME);
INSERT INTO item (name, price) VALUES (N'pen', 1.5), (N'ink', 2.25);
GO
DELIMITER $$
CREATE PROCEDURE count_items()
BEGIN
  SELECT COUNT(*) FROM item;
END$$
CREATE FUNCTION twice(x INT) RETURNS INT DETERMINISTIC
BEGIN
  RETURN x * 2;
END$$
DELIMITER ;
CREATE TABLE tag (id INT PRIMARY KEY, item_id INT NOT NULL, label VARCHAR(10) UNIQUE, CONSTRAINT fk_tag_item FOREIGN KEY (item_id) REFERENCES item (id));
CREATE INDEX ix_item_name ON item (name);
CREATE TRIGGER tr_item_added BEFORE INSERT ON item FOR EACH ROW SET NEW.added = '2024-01-01';
INSERT INTO tag VALUES (7, 2, 'blue');
CALL count_items();
