-- Tables and columns read and written by the SQL in KHelperFunctions/src.
-- One database holds everything (quatefendb, quatefentransactiondb and
-- quatefensecurecollabtxn may all point at it). Run against an existing database.
-- Boolean-like columns are TINYINT(1): the code reads them with
-- Convert.ToBoolean(value.ToString()), which needs MySql.Data's "True"/"False".
-- No data rows.

CREATE TABLE IF NOT EXISTS user_master (
  user_master_id BIGINT NOT NULL AUTO_INCREMENT,
  loginid VARCHAR(255) DEFAULT NULL,
  company_name VARCHAR(255) DEFAULT NULL,
  ishybrid TINYINT(1) NOT NULL DEFAULT 0,
  migrated_to_new_version_of_licensing TINYINT(1) NOT NULL DEFAULT 0,
  feature_disabled_list TEXT DEFAULT NULL,
  feature_extended_conf_data LONGTEXT DEFAULT NULL,
  PRIMARY KEY (user_master_id)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS domains (
  domain_id BIGINT NOT NULL AUTO_INCREMENT,
  user_master_id BIGINT DEFAULT NULL,
  domain VARCHAR(255) DEFAULT NULL,
  PRIMARY KEY (domain_id)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS keysdata (
  keys_id BIGINT NOT NULL AUTO_INCREMENT,
  email VARCHAR(255) DEFAULT NULL,
  key_type INT NOT NULL DEFAULT 1,
  user_group VARCHAR(255) DEFAULT NULL,
  created DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
  invited_mode INT NOT NULL DEFAULT 0,
  status VARCHAR(32) NOT NULL DEFAULT 'Active',
  PRIMARY KEY (keys_id)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS r_domain_keys (
  r_domain_keys_id BIGINT NOT NULL AUTO_INCREMENT,
  domain_id BIGINT DEFAULT NULL,
  keys_id BIGINT DEFAULT NULL,
  allow_personal_configuration TINYINT(1) NOT NULL DEFAULT 0,
  PRIMARY KEY (r_domain_keys_id)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS token_transactions (
  token_transactions_id BIGINT NOT NULL AUTO_INCREMENT,
  user_master_id BIGINT DEFAULT NULL,
  token VARCHAR(255) DEFAULT NULL,
  PRIMARY KEY (token_transactions_id)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS transactions (
  transactions_id BIGINT NOT NULL AUTO_INCREMENT,
  owner_identity VARCHAR(255) DEFAULT NULL,
  group_name VARCHAR(255) DEFAULT NULL,
  shared_with VARCHAR(255) DEFAULT NULL,
  PRIMARY KEY (transactions_id)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS onsite_configuration (
  onsite_configuration_id BIGINT NOT NULL AUTO_INCREMENT,
  user_master_id BIGINT DEFAULT NULL,
  gms_point_url VARCHAR(1024) DEFAULT NULL,
  oo_url VARCHAR(1024) DEFAULT NULL,
  PRIMARY KEY (onsite_configuration_id)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS product (
  product_id BIGINT NOT NULL AUTO_INCREMENT,
  description VARCHAR(255) DEFAULT NULL,
  PRIMARY KEY (product_id)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS features (
  features_id BIGINT NOT NULL AUTO_INCREMENT,
  name VARCHAR(255) DEFAULT NULL,
  code VARCHAR(255) DEFAULT NULL,
  category VARCHAR(255) DEFAULT NULL,
  default_enabled_value TINYINT(1) NOT NULL DEFAULT 0,
  corporate_level TINYINT(1) NOT NULL DEFAULT 0,
  PRIMARY KEY (features_id)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS product_features (
  product_features_id BIGINT NOT NULL AUTO_INCREMENT,
  product_id BIGINT DEFAULT NULL,
  features_id BIGINT DEFAULT NULL,
  PRIMARY KEY (product_features_id)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS corp_license (
  license_id BIGINT NOT NULL AUTO_INCREMENT,
  user_master_id BIGINT DEFAULT NULL,
  product_id BIGINT NOT NULL DEFAULT 0,
  status INT NOT NULL DEFAULT 0,
  PRIMARY KEY (license_id)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS license_keys (
  license_keys_id BIGINT NOT NULL AUTO_INCREMENT,
  license_id BIGINT DEFAULT NULL,
  keys_id BIGINT DEFAULT NULL,
  PRIMARY KEY (license_keys_id)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS individual_license (
  individual_license_id BIGINT NOT NULL AUTO_INCREMENT,
  keys_id BIGINT DEFAULT NULL,
  product_id BIGINT NOT NULL DEFAULT 0,
  status INT NOT NULL DEFAULT 0,
  PRIMARY KEY (individual_license_id)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS corporate_configurations (
  corporate_configurations_id BIGINT NOT NULL AUTO_INCREMENT,
  user_master_id BIGINT DEFAULT NULL,
  additional_configurations LONGTEXT DEFAULT NULL,
  classification LONGTEXT DEFAULT NULL,
  secure_collaboration_json LONGTEXT DEFAULT NULL,
  PRIMARY KEY (corporate_configurations_id)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS corporate_group_configurations (
  corporate_group_configurations_id BIGINT NOT NULL AUTO_INCREMENT,
  corporate_user_master_id BIGINT DEFAULT NULL,
  group_name VARCHAR(255) DEFAULT NULL,
  disabled_feature_codes TEXT DEFAULT NULL,
  feature_extended_conf_data LONGTEXT DEFAULT NULL,
  PRIMARY KEY (corporate_group_configurations_id)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS user_configuration (
  user_configuration_id BIGINT NOT NULL AUTO_INCREMENT,
  keys_id BIGINT DEFAULT NULL,
  feature_extended_conf_data LONGTEXT DEFAULT NULL,
  disabled_feature_codes TEXT DEFAULT NULL,
  PRIMARY KEY (user_configuration_id)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS quatefen_configurations (
  quatefen_configurations_id BIGINT NOT NULL AUTO_INCREMENT,
  product_for_old_free_users INT NOT NULL DEFAULT 0,
  product_for_free_users INT NOT NULL DEFAULT 0,
  product_for_free_workspace_only INT NOT NULL DEFAULT 0,
  product_for_free_workspace_and_email INT NOT NULL DEFAULT 0,
  individual_user_license_configuration_old LONGTEXT DEFAULT NULL,
  disabled_features_for_old_free_users TEXT DEFAULT NULL,
  individual_user_license_configuration LONGTEXT DEFAULT NULL,
  disabled_features_for_free_users TEXT DEFAULT NULL,
  individual_user_license_configuration_free_workspace_only LONGTEXT DEFAULT NULL,
  disabled_features_for_free_workspace_only TEXT DEFAULT NULL,
  individual_user_license_configuration_free_workspace_and_email LONGTEXT DEFAULT NULL,
  disabled_features_for_free_workspace_and_email TEXT DEFAULT NULL,
  individual_user_essentials_configuration LONGTEXT DEFAULT NULL,
  disabled_features_for_individual_essentials TEXT DEFAULT NULL,
  individual_user_trial_configuration LONGTEXT DEFAULT NULL,
  disabled_features_trail TEXT DEFAULT NULL,
  individual_user_password_policy LONGTEXT DEFAULT NULL,
  password_expiry_days INT DEFAULT NULL,
  PRIMARY KEY (quatefen_configurations_id)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS sot_data (
  sot_data_id BIGINT NOT NULL AUTO_INCREMENT,
  keys_id BIGINT DEFAULT NULL,
  key_version INT NOT NULL DEFAULT 0,
  PRIMARY KEY (sot_data_id)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS keyfiles (
  keyfiles_id BIGINT NOT NULL AUTO_INCREMENT,
  email VARCHAR(255) DEFAULT NULL,
  PRIMARY KEY (keyfiles_id)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS gdpr_user_company_info (
  gdpr_user_company_info_id BIGINT NOT NULL AUTO_INCREMENT,
  email VARCHAR(255) DEFAULT NULL,
  metadata LONGBLOB DEFAULT NULL,
  modified DATETIME DEFAULT NULL,
  PRIMARY KEY (gdpr_user_company_info_id)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS gdpr_groups (
  gdpr_group_id BIGINT NOT NULL AUTO_INCREMENT,
  gdpr_corporate_user_id BIGINT DEFAULT NULL,
  gdpr_group_name VARCHAR(255) DEFAULT NULL,
  gdpr_group_email_id VARCHAR(255) DEFAULT NULL,
  PRIMARY KEY (gdpr_group_id)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS gdpr_group_user (
  gdpr_group_user_id BIGINT NOT NULL AUTO_INCREMENT,
  gdpr_group_id BIGINT DEFAULT NULL,
  gdpr_user_email VARCHAR(255) DEFAULT NULL,
  PRIMARY KEY (gdpr_group_user_id)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS securesign (
  securesign_id BIGINT NOT NULL AUTO_INCREMENT,
  email_id VARCHAR(255) DEFAULT NULL,
  metadata LONGBLOB DEFAULT NULL,
  modified DATETIME DEFAULT NULL,
  PRIMARY KEY (securesign_id)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS securesign_transactions (
  securesign_transactions_id BIGINT NOT NULL AUTO_INCREMENT,
  email VARCHAR(255) DEFAULT NULL,
  action VARCHAR(255) DEFAULT NULL,
  action_date DATETIME DEFAULT NULL,
  machine_ip VARCHAR(255) DEFAULT NULL,
  machine_name VARCHAR(255) DEFAULT NULL,
  details LONGTEXT DEFAULT NULL,
  PRIMARY KEY (securesign_transactions_id)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS user_notification (
  user_notification_id BIGINT NOT NULL AUTO_INCREMENT,
  ephemeral_id VARCHAR(255) DEFAULT NULL,
  email_id VARCHAR(255) DEFAULT NULL,
  created_date DATETIME DEFAULT NULL,
  modified_date DATETIME DEFAULT NULL,
  PRIMARY KEY (user_notification_id)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS rms (
  rms_id BIGINT NOT NULL AUTO_INCREMENT,
  creation_date DATETIME DEFAULT NULL,
  modification_date DATETIME DEFAULT NULL,
  gxkid VARCHAR(255) DEFAULT NULL,
  requestid VARCHAR(255) DEFAULT NULL,
  sender VARCHAR(255) DEFAULT NULL,
  xmldata LONGTEXT DEFAULT NULL,
  PRIMARY KEY (rms_id)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;
