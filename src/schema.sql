-- Tables that the SQL of src/ reads and writes (PostgreSQL).
CREATE TABLE IF NOT EXISTS magasin (no_magasin integer PRIMARY KEY, nom text NOT NULL, mail1 text);
CREATE TABLE IF NOT EXISTS profil (no_profil text PRIMARY KEY, utilisateur text NOT NULL, email text);
-- data: the photo in base64, '' once moved to disk.
CREATE TABLE IF NOT EXISTS photo (no_photo bigint PRIMARY KEY, data text NOT NULL DEFAULT '');
