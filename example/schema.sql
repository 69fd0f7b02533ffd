-- The example's table and the stored procedures that the example and the tests call (MariaDB).
CREATE TABLE person (id INT AUTO_INCREMENT PRIMARY KEY, name VARCHAR(100), active BOOLEAN NOT NULL DEFAULT TRUE);

DELIMITER //
CREATE PROCEDURE person_save(id INT, name VARCHAR(100))
BEGIN
  IF id = 0 THEN
    INSERT INTO person (name) VALUES (name);
    SET id = LAST_INSERT_ID();
  ELSE
    UPDATE person p SET p.name = name WHERE p.id = id;
  END IF;
  SELECT id;
END//
CREATE PROCEDURE person_delete(id INT) DELETE FROM person WHERE person.id = id//
CREATE PROCEDURE person_get(id INT) SELECT p.*, CHAR_LENGTH(p.name) AS name_length FROM person p WHERE p.id = id//
CREATE PROCEDURE person_list(name VARCHAR(100)) SELECT * FROM person p WHERE p.name LIKE name ORDER BY p.id//
CREATE PROCEDURE person_count(name VARCHAR(100)) SELECT COUNT(*) FROM person p WHERE p.name LIKE name//
DELIMITER ;
