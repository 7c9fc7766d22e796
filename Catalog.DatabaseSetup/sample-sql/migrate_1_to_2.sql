ALTER TABLE note ADD COLUMN created_at timestamptz DEFAULT now();
