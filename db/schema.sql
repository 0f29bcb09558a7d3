-- Schema of every table the program maps (column names as the entity attributes give them).
-- The user store/store is created by start.sh.
-- Databases: store (DefaultConnection, CYDARIOConnection, CloudProductConnection), wxxd, norlelor.
CREATE DATABASE IF NOT EXISTS store DEFAULT CHARACTER SET utf8mb4;
CREATE DATABASE IF NOT EXISTS wxxd DEFAULT CHARACTER SET utf8mb4;
CREATE DATABASE IF NOT EXISTS norlelor DEFAULT CHARACTER SET utf8mb4;

CREATE TABLE IF NOT EXISTS wxxd.`User` (
  id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  nick_name VARCHAR(50) NULL,
  user_name VARCHAR(20) NULL,
  password VARCHAR(32) NULL,
  card_id VARCHAR(50) NULL,
  parent_user_name VARCHAR(20) NULL,
  oem_id VARCHAR(20) NULL,
  mobile VARCHAR(20) NULL,
  add_time DATETIME NULL,
  mdy_time DATETIME NULL,
  company_name VARCHAR(50) NULL,
  notes VARCHAR(50) NULL,
  sa_level SMALLINT NOT NULL DEFAULT 0,
  authority VARCHAR(255) NULL,
  forbidden_page VARCHAR(500) NULL,
  recharge_points_total DECIMAL(10,2) NULL,
  group_id TINYINT UNSIGNED NOT NULL DEFAULT 10,
  points DECIMAL(10,2) NOT NULL DEFAULT 0.00,
  shop_points_per_month INT NOT NULL DEFAULT 30,
  balance DECIMAL(10,2) NULL DEFAULT 0.00,
  recharge_amount_total DECIMAL(10,2) NULL DEFAULT 0.00,
  postage_per_order DECIMAL(10,2) NULL DEFAULT 2.20,
  UNIQUE KEY uk_user_name (user_name)
);

CREATE TABLE IF NOT EXISTS norlelor.`user` (
  id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  user_name VARCHAR(100) NOT NULL,
  nick_name VARCHAR(100) NOT NULL DEFAULT '',
  UNIQUE KEY uk_user_name (user_name)
);

CREATE TABLE IF NOT EXISTS norlelor.user_tokens (
  Id BIGINT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  TokenHash VARCHAR(64) NOT NULL,
  UserName VARCHAR(100) NULL,
  DeviceId VARCHAR(100) NULL,
  DeviceName VARCHAR(100) NULL,
  Ip VARCHAR(64) NULL,
  CreatedAt DATETIME NOT NULL,
  LastUsedAt DATETIME NOT NULL,
  ExpiresAt DATETIME NOT NULL,
  Revoked TINYINT(1) NOT NULL DEFAULT 0,
  UNIQUE KEY uk_token_hash (TokenHash),
  KEY ix_user_name (UserName)
);

CREATE TABLE IF NOT EXISTS store.goods (
  Id BIGINT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  Platform TINYINT UNSIGNED NOT NULL,
  goods_id BIGINT NOT NULL,
  title VARCHAR(500) NOT NULL,
  description TEXT NULL,
  thumb_url VARCHAR(512) NULL,
  cat_id_1 INT NULL,
  cat_id_2 INT NULL,
  cat_id_3 INT NULL,
  cat_id_4 INT NULL,
  min_price BIGINT NULL,
  max_price BIGINT NULL,
  sold_quantity INT NOT NULL,
  Status TINYINT UNSIGNED NOT NULL DEFAULT 0,
  createdTime DATETIME NOT NULL,
  updatedTime DATETIME NOT NULL,
  is_segmented TINYINT UNSIGNED NOT NULL DEFAULT 0,
  KEY ix_goods_id (goods_id)
);

CREATE TABLE IF NOT EXISTS store.violation_reason (
  id INT UNSIGNED NOT NULL AUTO_INCREMENT PRIMARY KEY,
  name VARCHAR(100) NOT NULL,
  is_violation TINYINT(1) NOT NULL
);

CREATE TABLE IF NOT EXISTS store.goods_violation (
  goods_id BIGINT NOT NULL,
  reason_id INT UNSIGNED NOT NULL,
  is_index_deleted TINYINT(1) NOT NULL DEFAULT 0,
  created_time DATETIME NOT NULL,
  updated_time DATETIME NOT NULL,
  PRIMARY KEY (goods_id, reason_id)
);

CREATE TABLE IF NOT EXISTS store.goods_violation_log (
  id BIGINT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  shop_id VARCHAR(64) NOT NULL,
  goods_id BIGINT NOT NULL,
  reason_id INT UNSIGNED NOT NULL,
  action INT NOT NULL,
  created_time DATETIME NOT NULL,
  KEY ix_shop_id (shop_id, id)
);

CREATE TABLE IF NOT EXISTS store.user_goods_favorites_group (
  id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  user_name VARCHAR(50) NOT NULL,
  group_name VARCHAR(255) NOT NULL
);

CREATE TABLE IF NOT EXISTS store.user_goods_favorites (
  id BIGINT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  user_name VARCHAR(50) NOT NULL,
  group_id INT NOT NULL,
  goods_id BIGINT NOT NULL,
  is_safe TINYINT(1) NULL,
  created_at DATETIME NOT NULL,
  KEY ix_user_goods (user_name, goods_id)
);

CREATE TABLE IF NOT EXISTS store.image_analysis_cache (
  CacheKey VARCHAR(32) NOT NULL PRIMARY KEY,
  RecognitionResult LONGTEXT NOT NULL,
  UpdatedAt DATETIME NOT NULL,
  ExpiresAt INT NOT NULL
);

INSERT IGNORE INTO store.violation_reason (id, name, is_violation) VALUES
  (1, '违禁商品', 1),
  (2, '侵权商品', 1),
  (3, '安全检查', 0);
