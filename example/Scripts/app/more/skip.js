var skipped = true;
